namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>Where the ends of runs are published, for whatever follows the history of the open project.</summary>
public sealed class RunEvents
{
    /// <summary>Raised for every published end.</summary>
    public event Action<RunCompletedEvent>? Completed;

    public void Publish(RunCompletedEvent completed) => Completed?.Invoke(completed);
}
