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
    Error,

    /// <summary>Not observed yet, or the provider could not say.</summary>
    Unknown,

    /// <summary>Up, with its export (client specs) still being read.</summary>
    Exporting,

    // The providers and services name the same states in their own words; each word below is
    // the state above that it means.
    Nonexistent = Absent,
    Missing = Absent,
    NotCreated = Absent,
    Terminated = Absent,
    Provisioning = Creating,
    Initializing = Creating,
    Off = Stopped,
    Materialized = Stopped,
    Exists = Stopped,
    Offline = Stopped,
    Resuming = Starting,
    Online = Running,
    ShuttingDown = Stopping,
    Removing = Deleting,
    Destroying = Deleting,
    Terminating = Deleting,
    DryingOut = Deleting,
    Failed = Error,
    Faulted = Error,
    Unusable = Error,
    Stale = Error,
}
