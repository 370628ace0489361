namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// The device cannot be reached (`UNAVAILABLE`).
/// </summary>
public sealed class DeviceUnreachableException(string message, Exception? innerException = null)
    : AgentOSException(message, innerException)
{
}
