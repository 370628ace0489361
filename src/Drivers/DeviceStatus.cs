namespace BridaVan.Drivers;

public sealed class DeviceStatus
{
    public required string Name { get; init; }
    public bool IsConnected { get; init; }

    /// <summary>
    /// These lists default to empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<Companion> Companions { get; init; } = [];
    public IReadOnlyList<Capability> Capabilities { get; init; } = [];
    public IReadOnlyList<DriverStatus> Drivers { get; init; } = [];
}
