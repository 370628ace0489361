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

    /// <summary>A further device of the profile (a member) is being followed up, after the profile's own one.</summary>
    FollowUp,

    /// <summary>The run's surface over the connected devices is open.</summary>
    Opened,

    /// <summary>A provisioning stage runs (ConnectProgress.Phase says which).</summary>
    Provisioning,
}
