namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// What a start does about a device already running one and queueing another.
/// </summary>
public enum QueueStrategy
{
    /// <summary>Keeps what is running and appends the run to the queue.</summary>
    Queue,

    /// <summary>Turns off what is running, and what was waiting.</summary>
    CancelRunning,

    /// <summary>Turns off what was waiting, and runs the new run right after what is running.</summary>
    CancelQueued,
}
