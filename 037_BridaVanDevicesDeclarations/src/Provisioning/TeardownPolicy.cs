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
    Release
}
