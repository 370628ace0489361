using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Declarations;

/// <summary>A named device or environment.</summary>
public abstract record Profile
{
    /// <summary>The profile's JSON <c>kind</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>The profile's identity.</summary>
    public required string Id { get; init; }

    /// <summary>Rename-able human label.</summary>
    public required string Name { get; init; }

    /// <summary>Optional free text.</summary>
    public string? Description { get; init; }

    /// <summary>Optional device prompt.</summary>
    public string? DevicePrompt { get; init; }

    /// <summary>Optional free-text icon.</summary>
    public string? Icon { get; init; }
}
