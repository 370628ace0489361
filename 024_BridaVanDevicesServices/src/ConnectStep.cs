namespace BridaVan.Devices.Services;

/// <summary>
/// Where connecting has got to, for the device that is being connected to.
/// </summary>
public enum ConnectStep
{
    /// <summary>
    /// Listed in the order connecting goes through.
    /// </summary>
    ClosingEarlierSession,
    Starting,
    Started,
    Connecting,
    Connected,
}
