namespace BridaVan.Drivers;

/// <summary>One tool a driver exposes. <see cref="Name"/> is stable\; <see cref="Capabilities"/> open-ended.</summary>
public sealed class Tool
{
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// Empty, not null, when the initializer leaves it out.
    /// </summary>
    public IReadOnlyList<Capability> Capabilities { get; init; } = [];
}
