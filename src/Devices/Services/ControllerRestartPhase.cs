namespace BridaVan.Devices.Services;

/// <summary>
/// How far restarting the controller has got.
/// </summary>
public enum ControllerRestartPhase
{
    /// <summary>
    /// Listed in the order a restart goes through.
    /// </summary>
    Disconnecting,
    Stopping,
    Starting,
}
