namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Where a <see cref="Run"/> stands in its life cycle.
/// </summary>
public enum RunStatus
{
    /// <summary>It has been asked for but not claimed yet.</summary>
    Pending,

    /// <summary>It waits in the queue for its device or a free slot.</summary>
    Queued,

    /// <summary>Its surface is being connected.</summary>
    Starting,

    /// <summary>It is executing.</summary>
    Running,

    /// <summary>It ran to the end.</summary>
    Completed,

    /// <summary>It refused to run, or broke.</summary>
    Failed,

    /// <summary>Its device was busy and the run was not queued.</summary>
    Rejected,

    /// <summary>It was stopped, or taken off a device's queue.</summary>
    Canceled,

    /// <summary>It gave up waiting in the queue, and never ran.</summary>
    Skipped,
}
