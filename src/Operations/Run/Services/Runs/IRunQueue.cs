using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Devices.Declarations;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Queues device runs and owns their lifetime. Admission — start now, queue,
/// reject, or cancel an existing run — is decided from <see cref="QueueOptions"/> and
/// this queue's own view of the runs and the profiles it is busy with. Runs are
/// surfaced through GetRuns/Get/events.
/// </summary>
public interface IRunQueue {
    int ParallelLimit { get; }

    event Action<Run> RunQueued;
    event Action<Run> RunStarted;
    event Action<Run> RunChanged;
    event Action<Run> RunCompleted;

    /// <summary>
    /// Options may be null. The Run convenience method below always leaves them null, so those runs
    /// use whatever placement the implementation applies when none is given.
    /// </summary>
    Run Enqueue(RunRequest request, QueueOptions? options = null);

    void Cancel(string runId);

    IReadOnlyCollection<Run> GetRuns();

    /// <summary>
    /// Returns null when the queue holds no run with this id, so callers must check before use.
    /// </summary>
    Run? Get(string runId);

    /// <summary>
    /// True when a run targeting <paramref name="profileId"/> could start right now.
    /// </summary>
    bool CanStartNow(string profileId);

    /// <summary>
    /// Why a run on <paramref name="profileId"/> cannot start now, or null when it
    /// can.
    /// </summary>
    string? StartBlockReason(string profileId, string profileName);

    /// <summary>
    /// The reason text recorded on a run parked in <see cref="RunStatus.Queued"/>.
    /// </summary>
    string QueuedReason(Run run);

    /// <summary>
    /// Queues a run for <paramref name="profile"/> with neutral origin and default
    /// queue options; callers use this convenience unless they select queue
    /// options explicitly.
    /// </summary>
    Run Run(
        string targetPath,
        Profile profile,
        string? plan = null,
        RunSource source = default,
        string? sourceDetail = null,
        string? label = null,
        IReadOnlyList<string>? testFiles = null) =>
        Enqueue(new RunRequest(
            new TestSpec(targetPath, plan, testFiles),
            new SurfaceSpec(profile),
            new RunOrigin(source, sourceDetail),
            label));
}
