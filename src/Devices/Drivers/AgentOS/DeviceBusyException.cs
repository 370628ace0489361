namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// The device is at capacity (`RESOURCE_EXHAUSTED`).
/// </summary>
public sealed class DeviceBusyException(string message, Exception? innerException = null)
    : AgentOSException(message, innerException)
{
}
