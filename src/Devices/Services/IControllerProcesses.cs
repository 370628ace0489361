namespace BridaVan.Devices.Services;

/// <summary>
/// The controller processes running on this machine, as restarting the
/// controller needs to find them.
/// </summary>
public interface IControllerProcesses
{
    /// <summary>
    /// Every running controller process on this machine at the time of the call.
    /// </summary>
    IReadOnlyList<IControllerProcess> Find();
}
