using BridaVan.Operations.Run.Host;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The queue the views use: new runs go to the run service while it takes manual runs, to this process's own queue
/// otherwise; what either holds is shown, and asked of the one that holds it.
/// </summary>
public sealed class SwitchingRunQueue : IRunQueue
{
    private readonly RunQueue _local;
    private readonly RemoteRunQueue _remote;
    private readonly Func<bool> _remoteTakesRuns;

    public SwitchingRunQueue(RunQueue local, RemoteRunQueue remote, Func<bool> remoteTakesRuns)
    {
        _local = local;
        _remote = remote;
        _remoteTakesRuns = remoteTakesRuns;
        foreach (IRunQueue queue in new IRunQueue[] { local, remote })
        {
            queue.RunQueued += run => RunQueued?.Invoke(run);
            queue.RunStarted += run => RunStarted?.Invoke(run);
            queue.RunChanged += run => RunChanged?.Invoke(run);
            queue.RunCompleted += run => RunCompleted?.Invoke(run);
        }
    }

    public int ParallelLimit => Current.ParallelLimit;

    public event Action<Run>? RunQueued;
    public event Action<Run>? RunStarted;
    public event Action<Run>? RunChanged;
    public event Action<Run>? RunCompleted;

    /// <summary>The run service's queue takes runs of no group, so those stay here whoever takes manual runs.</summary>
    public Run Enqueue(RunRequest request, QueueOptions? options = null) =>
        options?.Group is null && (options?.Strategy ?? QueueStrategy.Queue) == QueueStrategy.Queue && _remoteTakesRuns()
            ? _remote.Enqueue(request, options)
            : _local.Enqueue(request, options);

    public void Cancel(string runId)
    {
        if (_remote.Get(runId) is not null) _remote.Cancel(runId);
        else _local.Cancel(runId);
    }

    public IReadOnlyCollection<Run> GetRuns() => [.. _local.GetRuns(), .. _remote.GetRuns()];

    public Run? Get(string runId) => _local.Get(runId) ?? _remote.Get(runId);

    public bool CanStartNow(string profileId) => Current.CanStartNow(profileId);

    public string? StartBlockReason(string profileId, string profileName) => Current.StartBlockReason(profileId, profileName);

    public string? QueuedReason(Run run) => _remote.Get(run.RunId) is not null ? _remote.QueuedReason(run) : _local.QueuedReason(run);

    private IRunQueue Current => _remoteTakesRuns() ? _remote : _local;
}
