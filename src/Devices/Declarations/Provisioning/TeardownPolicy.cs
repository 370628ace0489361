namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Instance teardown policy.</summary>
public enum TeardownPolicy
{
    /// <summary>
    /// These choose what happens to an instance when control of it ends.
    /// </summary>
    KeepRunning,
    Stop,
    Terminate,
    Release,

    /// <summary>Suspend the instance (settled like a stop).</summary>
    Pause,

    /// <summary>Bring a broken instance back (settled like a stop).</summary>
    Repair,

    // The code names these in other words too; each word below is the one above that it means.
    Keep = KeepRunning,
    Destroy = Terminate,
    Delete = Terminate,
}
