namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// The device rejected the request payload (`INVALID_ARGUMENT`).
/// </summary>
public sealed class DeviceArgumentException(string message, Exception? innerException = null)
    : AgentOSException(message, innerException)
{
}
