namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// A concrete tool exposed by a specific (driver × platform) binding. Wraps a list of
/// <see cref="Capability"/> objects, which know their own input-schema and how to invoke themselves.
/// Produced by an instance method on a <see cref="Target"/>; consumers never see or pass
/// the target's locator.
/// </summary>
public sealed class DriverTool
{
    /// <summary>
    /// Required at construction; Description and Capabilities fall back to an empty string and an
    /// empty list.
    /// </summary>
    public required string Name { get; init; }
    public string Description { get; init; } = "";

    /// <summary>Capabilities this tool exposes when bound by enable_driver. Default empty.</summary>
    public IReadOnlyList<Capability> Capabilities { get; init; } = Array.Empty<Capability>();
}
