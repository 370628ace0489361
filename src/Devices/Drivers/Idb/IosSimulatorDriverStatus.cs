using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>
/// The driver's typed status, readable by line authors from the next session (the
/// run that settles this status is this status's producer).
/// </summary>
/// <param name="IsConnected">The companion connection is up.</param>
/// <param name="Endpoint">The companion address (host:port, or the managed label).</param>
public sealed record IosSimulatorDriverStatus(
    bool IsConnected,
    string Endpoint) : IDriverStatus
{
    /// <inheritdoc />
    public bool IsReady => IsConnected;
}
