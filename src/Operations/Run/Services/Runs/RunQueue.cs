using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The queue of this process: a run starts when its device is free and fewer than <see cref="ParallelLimit"/> runs are
/// under way, and waits as <see cref="RunStatus.Queued"/> otherwise — for at most <see cref="QueueTimeout"/>, after which
/// it is skipped. A run's start is handed to the <see cref="IRunDispatch"/>; the queue raises its own events from the
/// run's changes, Started and Completed once each.
/// </summary>
public sealed class RunQueue : IRunQueue, IDisposable
{
    /// <summary>How long a queued run waits for its turn before it gives up.</summary>
    public static readonly TimeSpan QueueTimeout = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan TimeoutCheck = TimeSpan.FromSeconds(15);

    private readonly IRunDispatch _dispatch;
    private readonly IProjectScope _projects;
    private readonly Lock _gate = new();
    private readonly List<Entry> _entries = [];
    private readonly Timer _timer;
    private int _parallelLimit = RunQueueConfig.DefaultParallelLimit;

    public RunQueue(IRunDispatch dispatch, IProjectScope projects)
    {
        _dispatch = dispatch;
        _projects = projects;
        _timer = new Timer(_ => GiveUpWaiting(), null, TimeoutCheck, TimeoutCheck);
    }

    /// <summary>How many runs are under way at once; a raised limit starts waiting runs at once.</summary>
    public int ParallelLimit
    {
        get => _parallelLimit;
        set
        {
            _parallelLimit = Math.Max(1, value);
            Pump();
        }
    }

    public event Action<Run>? RunQueued;
    public event Action<Run>? RunStarted;
    public event Action<Run>? RunChanged;
    public event Action<Run>? RunCompleted;

    /// <summary>Takes the parallel limit from the settings' queue section.</summary>
    public async Task ReadParallelLimitAsync(IConfigService config)
    {
        try
        {
            await config.LoadAsync().ConfigureAwait(false);
            ParallelLimit = config.Get<RunQueueConfig>().ParallelLimit;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Unreadable settings leave the built-in limit.
        }
    }

    public Run Enqueue(RunRequest request, QueueOptions? options = null)
    {
        options ??= QueueOptions.Default;
        var projectRoot = options.ProjectRoot ?? _projects.CurrentProjectPath ?? "";
        var run = new Run(
            request,
            options.RunId ?? Guid.NewGuid().ToString("N"),
            projectRoot,
            options.AgentWorkspace ?? RunFolder.NewWorkspace(projectRoot, DateTimeOffset.Now));
        try
        {
            run.SetPlannedTests(PlannedTestsResolver.Resolve(run));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Not knowing the tests must not stop the run from starting.
        }

        var entry = new Entry(run, options.Group);
        List<Run> displaced;
        using (_gate.EnterScope())
        {
            displaced = [.. _entries.Where(e => !e.Run.IsEnded && SameGroup(e, entry) && Displaces(options.Strategy, e)).Select(e => e.Run)];
            _entries.Add(entry);
        }

        Register(run);
        foreach (var other in displaced) Cancel(other.RunId);
        Pump();
        return run;
    }

    public Run Run(string targetPath, Profile profile, string? plan = null, RunSource source = default,
        string? sourceDetail = null, string? label = null, IReadOnlyList<string>? testFiles = null) =>
        Enqueue(new RunRequest(new TestSpec(targetPath, plan, testFiles), new SurfaceSpec(profile),
            new RunOrigin(source, sourceDetail), label));

    public void Cancel(string runId)
    {
        Entry? entry;
        using (_gate.EnterScope()) entry = _entries.FirstOrDefault(e => e.Run.RunId == runId);
        if (entry is null || entry.Run.IsEnded) return;

        if (!entry.Dispatched)
        {
            // A run that never started has nothing to stop: it ends where it waits.
            entry.Run.MarkCanceled("Stopped by the operator.");
            Pump();
            return;
        }

        entry.Run.RequestCancel();
        _ = CancelAsync(entry.Run);
    }

    public IReadOnlyCollection<Run> GetRuns()
    {
        using (_gate.EnterScope()) return [.. _entries.Select(e => e.Run)];
    }

    public Run? Get(string runId)
    {
        using (_gate.EnterScope()) return _entries.FirstOrDefault(e => e.Run.RunId == runId)?.Run;
    }

    public bool CanStartNow(string profileId) => StartBlockReason(profileId, "") is null;

    public string? StartBlockReason(string profileId, string profileName)
    {
        using (_gate.EnterScope()) return BlockReasonLocked(profileId, profileName);
    }

    public string? QueuedReason(Run run) => run.IsEnded ? null : run.QueuedReason;

    public void Dispose() => _timer.Dispose();

    /// <summary>Starts every waiting run that may start now, in the order they were filed; the others say why they wait.</summary>
    private void Pump()
    {
        var start = new List<Run>();
        var wait = new List<(Run Run, string Reason)>();
        using (_gate.EnterScope())
        {
            foreach (var entry in _entries.Where(e => !e.Dispatched && !e.Run.IsEnded))
            {
                var reason = BlockReasonLocked(entry.Run.ProfileId, entry.Run.ProfileName);
                if (reason is null)
                {
                    entry.Dispatched = true;
                    start.Add(entry.Run);
                }
                else if (entry.Run.QueuedReason != reason)
                {
                    wait.Add((entry.Run, reason));
                }
            }
        }

        foreach (var (run, reason) in wait) run.MarkQueued(reason);
        foreach (var run in start) _ = DispatchAsync(run);
    }

    private string? BlockReasonLocked(string profileId, string profileName)
    {
        var underWay = _entries.Where(e => e.Dispatched && !e.Run.IsEnded).ToList();
        if (underWay.Any(e => e.Run.ProfileId == profileId)) return $"device '{profileName}' is busy";
        return underWay.Count >= _parallelLimit ? $"the parallel-run limit ({_parallelLimit}) is reached" : null;
    }

    private async Task DispatchAsync(Run run)
    {
        try
        {
            await Task.Yield();
            await _dispatch.DispatchAsync(run).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            run.Failure ??= ex.Message;
            run.Complete(false, "Run failed: " + ex.Message, isError: true);
        }
    }

    private async Task CancelAsync(Run run)
    {
        try
        {
            await _dispatch.CancelAsync(run).ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The run keeps its stop request; its dispatch ends it.
        }
    }

    /// <summary>Skips the runs that have waited longer than <see cref="QueueTimeout"/>.</summary>
    private void GiveUpWaiting()
    {
        List<Run> expired;
        using (_gate.EnterScope())
        {
            expired = [.. _entries.Where(e => !e.Dispatched && !e.Run.IsEnded && DateTimeOffset.Now - e.Run.StartedAt >= QueueTimeout).Select(e => e.Run)];
        }

        foreach (var run in expired)
        {
            run.Skip($"it waited {QueueTimeout.TotalMinutes:0} minutes without its turn");
        }
    }

    private static bool SameGroup(Entry existing, Entry added) => added.Group is null
        ? existing.Group is null && existing.Run.ProfileId == added.Run.ProfileId
        : existing.Group == added.Group;

    private static bool Displaces(QueueStrategy strategy, Entry existing) => strategy switch
    {
        QueueStrategy.CancelRunning => true,
        QueueStrategy.CancelQueued => !existing.Dispatched,
        _ => false,
    };

    // The run fires only Changed; the queue's own events are raised from it, Started and Completed once each.
    private void Register(Run run)
    {
        RunQueued?.Invoke(run);
        var startedFired = false;
        var endedHandled = false;
        run.Changed += () =>
        {
            if (!startedFired && run.Status is RunStatus.Starting or RunStatus.Running)
            {
                startedFired = true;
                RunStarted?.Invoke(run);
            }

            RunChanged?.Invoke(run);
            if (!endedHandled && run.IsEnded)
            {
                endedHandled = true;
                RunCompleted?.Invoke(run);
                Pump();
            }
        };
    }

    private sealed class Entry(Run run, string? group)
    {
        public Run Run { get; } = run;
        public string? Group { get; } = group;
        public bool Dispatched { get; set; }
    }
}
