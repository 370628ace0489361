namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>The observed state of an instance.</summary>
public enum InstanceState
{
    /// <summary>
    /// Absent means nothing exists yet, and the -ing values are transitional states.
    /// </summary>
    Absent,
    Creating,
    Stopped,
    Starting,
    Running,
    Stopping,
    Deleting,
    Error
}
