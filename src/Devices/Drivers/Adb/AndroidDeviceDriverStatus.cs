using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.Adb;

/// <summary>
/// The Android driver's status, as the orchestrator reads it: that a connection
/// to the device is established, and which one.
/// </summary>
public sealed record AndroidDeviceDriverStatus(bool IsConnected, string Serial) : IDriverStatus
{
    /// <summary>
    /// Ready means connected only; a destroyed driver has no client, so it reports not ready too.
    /// </summary>
    public bool IsReady => IsConnected;
}
