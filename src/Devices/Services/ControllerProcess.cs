namespace BridaVan.Devices.Services;

/// <summary>
/// The name the controller's process runs under.
/// </summary>
public static class ControllerProcess
{
    /// <summary>
    /// Controller processes are found on this machine by this process name.
    /// </summary>
    public const string Name = "BridavanRemoteDeviceController";
}
