using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using System.Collections.Concurrent;
using System.Text.Json;

namespace BridaVan.Operations.Run.Host;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// The queue the Run view uses when the run service runs separately. A run
/// is handed to the service rather than started at once; this object mirrors
/// what the service has done with it into the run it holds, so the same Run
/// view drives either queue.
///
/// The service is polled: on every <see cref="DefaultHeartbeatInterval"/> and
/// whenever one of its notifications arrives.
///
/// Losing the service mid-run — three polls without an answer for a mirror whose
/// submission was answered — is told to the person as a failure.
/// </summary>
public sealed class RemoteRunQueue : IRunQueue, IRunHostEvents, IDisposable
{
    /// <summary>
    /// How often the mirrors are polled without a notification.
    /// </summary>
    public static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Consecutive failed polls before a mirrored run is declared lost.
    /// </summary>
    private const int MissesBeforeLost = 3;

    private readonly Func<IRunHost?> _host;
    private readonly IProjectScope _projects;
    private readonly ConcurrentDictionary<string, Mirror> _mirrors = new(StringComparer.Ordinal);
    private readonly Timer _timer;

    // One sync at a time. Everything a sync does — fetching the listing, reading
    // conversations, writing into a mirror — is plain awaits, so at an await a
    // second sync fetching a fresher listing could run to its end and be washed
    // over by the older sync resuming there with a listing it fetched before.
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    // Readers take the listing at once; the sync that fetched it publishes it
    // when it has ended.
    private volatile IReadOnlyList<HostedRun> _hosted = [];

    // Wakes arrive from heartbeats and from the run service's notifications;
    // this keeps them from piling up into a sync each.
    private readonly NotificationCoalescer _wake;

    private int _misses;
    private bool _disposed;

    public RemoteRunQueue(
        Func<IRunHost?> host,
        IProjectScope projects,
        TimeSpan? heartbeat = null)
    {
        _host = host;
        _projects = projects;
        _wake = new NotificationCoalescer(SyncQuietlyAsync);
        var heartbeatInterval = heartbeat ?? DefaultHeartbeatInterval;
        _timer = new Timer(Tick, null, heartbeatInterval, heartbeatInterval);
    }

    // ------------------------------------------------------------------ IRunQueue

    public int ParallelLimit => 2;

    public event Action<Run>? RunQueued;
    public event Action<Run>? RunStarted;
    public event Action<Run>? RunChanged;
    public event Action<Run>? RunCompleted;

    public IReadOnlyCollection<Run> GetRuns()
    {
        // Copies the mirrors' runs at the time of the call, so later enqueues do not change the
        // returned collection.
        return [.. _mirrors.Values.Select(m => m.Run)];
    }

    public Run? Get(string runId) => _mirrors.GetValueOrDefault(runId)?.Run;

    public Run Enqueue(RunRequest request, QueueOptions? options = null)
    {
        options ??= QueueOptions.Default;
        // Only sequential runs with no group are accepted, since the service's queue knows nothing
        // of this process's groups.
        if (options.Strategy != QueueStrategy.Queue || options.Group is not null)
        {
            throw new ArgumentException(
                "The run host's queue takes runs of no group. Queue a run of a group on the queue of this process.",
                nameof(options));
        }

        // With neither an option nor a current project, the run is created with an empty project
        // root.
        var projectRoot = options.ProjectRoot ?? _projects.CurrentProjectPath ?? "";
        var run = RunnerService.Create(
            request,
            projectRoot,
            options.AgentWorkspace ?? RunFolder.NewWorkspace(projectRoot, DateTimeOffset.Now),
            options.RunId);

        try
        {
            run.SetPlannedTests(PlannedTestsResolver.Resolve(run));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Not knowing the tests must not stop the run from starting.
        }

        // The mirror is stored and the events raised before submission, so a sync or cancel that
        // arrives during the submit already finds the run.
        var mirror = new Mirror(run);
        _mirrors[run.RunId] = mirror;
        Register(run);

        // Kept so that cancels wait for the service to have the run, and so that loss is counted
        // only for runs it accepted.
        mirror.Submitted = SubmitAsync(mirror);
        return run;
    }

    public void Cancel(string runId)
    {
        // An unknown id is ignored rather than reported.
        var mirror = _mirrors.GetValueOrDefault(runId);

        // A run that has ended or was already asked to stop needs nothing from
        // the service.
        if (mirror is null || mirror.Run.IsEnded || mirror.Run.CancelRequested)
        {
            return;
        }

        // The run is marked at once so a second Cancel returns early; the service is told in the
        // background.
        mirror.Run.RequestCancel();
        _ = CancelAtHostAsync(mirror);
    }

    // ------------------------------------------------------------------ starting

    public bool CanStartNow(string profileId) => StartBlockReason(profileId, "") is null;

    public string? StartBlockReason(string profileId, string profileName)
    {
        // Both checks read one listing, so they cannot disagree if a sync publishes a newer one in
        // between.
        var hosted = _hosted;
        // A device that already has a started, unended run blocks any other run on it.
        if (hosted.Any(h => !h.EndedAt.HasValue && h.ProfileId == profileId && Started(h)))
        {
            return $"device '{profileName}' is busy";
        }
        // Queued runs with a reason are not counted; with a limit of 2, two started unended runs
        // block a third.
        return hosted.Count(h => !h.EndedAt.HasValue && Started(h)) >= ParallelLimit
            ? $"the parallel-run limit ({ParallelLimit}) is reached"
            : null;
    }

    public string? QueuedReason(Run run)
    {
        if (run.IsEnded)
        {
            return null;
        }
        var hosted = _hosted.FirstOrDefault(h => h.RunId == run.RunId);
        // Only the service's reason is shown, and only while the service still lists the run as
        // queued.
        return hosted?.Status == Operations.Run.Services.Runs.RunStatus.Queued ? hosted.QueuedReason : null;
    }

    // ------------------------------------------------------------------ the mirror

    /// <summary>
    /// Reads the listing and the conversations and writes them into the runs.
    /// Exposed rather than left to the heartbeat so that a poll is one call to
    /// make, in tests as in the code that shows a restarted service at once.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        // Waits behind any sync in progress rather than skipping, so a caller sees a sync that
        // began after its call.
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate so that no sync starts after disposal; one already past this
            // check still runs to its end.
            if (_disposed)
            {
                return;
            }
            await SyncGatedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Stops the heartbeat. The runs themselves are the run service's and go on.
    /// </summary>
    public void Dispose()
    {
        // The semaphore is not disposed, so a sync still waiting on it can finish normally.
        _disposed = true;
        _timer.Dispose();
    }

    private void Tick(object? state)
    {
        _wake.Request();
    }

    void IRunHostEvents.RunsChanged() => Wake();

    void IRunHostEvents.ConversationChanged(string runId)
    {
        var mirror = _mirrors.GetValueOrDefault(runId);
        // Notifications for ended runs are dropped: they have nothing more to read.
        if (mirror is not null && !mirror.Run.IsEnded)
        {
            Wake();
        }
    }

    void IRunHostEvents.StatusChanged()
    {
        // Nothing: the next sync notices.
    }

    private void Wake()
    {
        if (!_disposed)
        {
            _wake.Request();
        }
    }

    private async Task SyncQuietlyAsync()
    {
        try
        {
            await SyncAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task SyncGatedAsync(CancellationToken cancellationToken)
    {
        var host = _host();
        // Taken before fetching, so a run enqueued during the fetch waits for the next sync.
        var active = _mirrors.Values.Where(m => !m.Run.IsEnded).ToList();

        IReadOnlyList<HostedRun>? hosted = null;
        if (host is not null)
        {
            try
            {
                hosted = await host.ListRunsAsync(cancellationToken).ConfigureAwait(false);
                await ApplyAsync(host, hosted, active, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // A failure while applying counts as a missed poll even when the listing arrived,
                // and the listing is not published.
                hosted = null;
            }
        }

        if (hosted is null)
        {
            // With three misses in a row, the third and every one after it fails all accepted,
            // unended runs until a poll succeeds.
            if (++_misses < MissesBeforeLost)
            {
                return;
            }
            // Runs whose submit is still pending or was rejected are left alone; a rejected run
            // was already failed by Reject.
            foreach (var mirror in active.Where(m => m.Submitted.IsCompletedSuccessfully))
            {
                Lose(mirror.Run);
            }
            return;
        }

        // The listing is published only after every mirror was written, so readers never see a
        // listing ahead of the runs.
        _misses = 0;
        _hosted = hosted;
    }

    private static async Task ApplyAsync(
        IRunHost host,
        IReadOnlyList<HostedRun> hosted,
        List<Mirror> active,
        CancellationToken cancellationToken)
    {
        foreach (var mirror in active)
        {
            var run = mirror.Run;
            var snapshot = hosted.FirstOrDefault(h => h.RunId == run.RunId);
            if (snapshot is null)
            {
                // Not listed: the service has not received the submission yet,
                // or it has forgotten the run. A submit still in flight is not counted.
                if (mirror.Submitted.IsCompletedSuccessfully && ++mirror.Unknown >= MissesBeforeLost)
                {
                    Lose(run);
                }
                continue;
            }

            mirror.Unknown = 0;
            // Rows are read before the status is applied, so an ended run already holds its full
            // conversation when Completed fires.
            await ReadRowsAsync(host, mirror, cancellationToken).ConfigureAwait(false);
            run.ApplyRemote(
                snapshot.Status,
                snapshot.ExecutionStartedAt,
                snapshot.EndedAt,
                snapshot.Success,
                snapshot.ResultMessage,
                snapshot.Failure);
        }
    }

    // Reads a page and, while the service returns full pages, the next.
    private static async Task ReadRowsAsync(IRunHost host, Mirror mirror, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> page;
        do
        {
            page = await host
                .ReadConversationAsync(mirror.Run.RunId, mirror.Read, cancellationToken)
                .ConfigureAwait(false);
            // The position moves by the whole page, so lines that fail to parse are not read
            // again.
            mirror.Read += page.Count;
            foreach (var line in page)
            {
                var row = Row(line);
                if (row is not null)
                {
                    mirror.Run.Log.Buffer.Append(row);
                }
            }
        }
        while (page.Count >= IRunHost.MaxConversationRows);
    }

    private static ChatMessage? Row(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<ChatMessage>(line);
        }
        catch (JsonException)
        {
            // A line that does not parse is skipped.
            return null;
        }
    }

    private static void Lose(Run run)
    {
        // Failure is set before ApplyRemote so that handlers of the Changed event it raises
        // already see it.
        run.Failure = "The run service stopped before the run ended. Start the run service and run again.";
        run.ApplyRemote(
            Operations.Run.Services.Runs.RunStatus.Failed,
            null,
            null,
            false,
            "Run failed: The run service stopped before the run ended. Start the run service and run again.",
            "The run service stopped before the run ended. Start the run service and run again.");
    }

    // ------------------------------------------------------------------ submitting

    private async Task SubmitAsync(Mirror mirror)
    {
        var run = mirror.Run;
        try
        {
            // No host counts as a rejection, through the same path as a failed submit.
            _ = await (_host()
                ?? throw new IOException("The run service does not answer."))
                .EnqueueAsync(OrderOf(run), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            run.Reject($"The run service did not take the run: {ex.Message}");
            return;
        }

        // Syncs at once so the run shows the service's status without waiting for the heartbeat.
        await SyncQuietlyAsync().ConfigureAwait(false);
    }

    private async Task CancelAtHostAsync(Mirror mirror)
    {
        // The cancel must not reach the service before the run does; if the submit was rejected
        // the run has ended, and this stops here.
        await mirror.Submitted.ConfigureAwait(false);
        if (mirror.Run.IsEnded)
        {
            return;
        }

        try
        {
            var host = _host();
            if (host is not null)
            {
                await host.CancelRunAsync(mirror.Run.RunId, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A failed cancel is left to the next sync to show; the run keeps its cancel request.
            return;
        }

        await SyncQuietlyAsync().ConfigureAwait(false);
    }

    private static RunOrder OrderOf(Run run) =>
        new(
            run.ProjectRoot,
            run.Target,
            run.Plan,
            run.ProfileId,
            run.AgentWorkspace,
            run.Source,
            run.SourceDetail,
            run.Label,
            run.SelectedTestFiles,
            run.RunId);

    // ------------------------------------------------------------------ bookkeeping

    private static bool Started(HostedRun run) =>
        run.Status != Operations.Run.Services.Runs.RunStatus.Queued || run.QueuedReason is null;

    // The run fires only Changed; the queue's own events are raised from it,
    // Started and Completed once each.
    private void Register(Run run)
    {
        RunQueued?.Invoke(run);
        var startedFired = false;
        var endedHandled = false;
        run.Changed += () =>
        {
            // A run that goes straight from queued to ended still raises Started before Completed.
            if (!startedFired && run.Status is Operations.Run.Services.Runs.RunStatus.Running or Operations.Run.Services.Runs.RunStatus.Completed)
            {
                startedFired = true;
                RunStarted?.Invoke(run);
            }
            RunChanged?.Invoke(run);
            if (!endedHandled && run.IsEnded)
            {
                endedHandled = true;
                RunCompleted?.Invoke(run);
            }
        };
    }

    private sealed class Mirror(Run run)
    {
        public Run Run { get; } = run;
        public Task Submitted { get; set; } = Task.CompletedTask;
        /// <summary>
        /// How many conversation rows have been read so far; the next read starts from here.
        /// </summary>
        public int Read { get; set; }
        public int Unknown { get; set; }
    }
}
