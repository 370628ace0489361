namespace BridaVan.Drivers;

public sealed class DriverTool
{
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public IReadOnlyList<Capability> Capabilities { get; init; } = [];
}

/// <summary>
/// A group must list its tools explicitly; a tool defaults to no capabilities.
/// </summary>
public sealed class DriverToolGroup
{
    public required string Name { get; init; }
    public required IReadOnlyList<DriverTool> Tools { get; init; }
}
