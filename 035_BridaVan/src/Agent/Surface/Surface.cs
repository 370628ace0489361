using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Agent.Surface;

/// <summary>
/// One tool per target of every connected driver; disconnected drivers contribute nothing, and the
/// result is a fresh list on each call.
/// </summary>
public sealed class Surface
{
    public required IReadOnlyList<Driver> Drivers { get; init; }
    public IReadOnlyList<IAugmentation> Augmentations { get; init; } = [];

    public IReadOnlyList<DriverTool> GetTools() => Drivers.Where(d => d.IsConnected).SelectMany(d => d.Targets).Select(t => t.ToDriverTool()).ToList();
}
