/*
 * Runs the run service's side of the host. Each order goes onto one RunQueue, whose runs are
 * handed to worker processes after the order's device profile is resolved. At most one watched
 * project is held in _watched, and its triggers fire runs onto that same queue. Status changes go
 * out to the connected callers through HostEventRaiser. _busyAt and the Stopped task tie idle time
 * to shutdown: EndIfIdle measures idleness from _busyAt, and Stopped completes on an explicit
 * shutdown or an idle end.
 */
using System.Text.Json;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Host;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// The run service: its own queue, whose runs go to worker processes (<see cref="ProcessRunDispatch"/>), the triggers
/// of the watched project, and the notifications its callers hear (<see cref="Callers"/>). Served over the pipe by
/// <see cref="RunHostPipe"/>.
/// </summary>
public sealed class RunHost : IRunHost, IDisposable
{
    private readonly RunHostParts _parts;
    private readonly HostEventRaiser _events;
    /// <summary>
    /// RunContinuationsAsynchronously keeps anything awaiting Stopped from running inline on the
    /// thread that calls TrySetResult, such as a ShutdownAsync caller or the EndIfIdle caller.
    /// </summary>
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Lets only one ReloadProjectsAsync at a time dispose and replace _watched.
    /// </summary>
    private readonly SemaphoreSlim _projectsGate = new(1, 1);
    private Watched? _watched;
    /// <summary>
    /// The last moment the host was known to be busy. It is reset by EnqueueAsync, KeepRunningAsync
    /// and each EndIfIdle call that finds work, and EndIfIdle counts idle time from it.
    /// </summary>
    private DateTimeOffset _busyAt = DateTimeOffset.UtcNow;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

    public RunHost(RunHostParts parts)
    {
        _parts = parts;
        // The queue's scope has no project and never changes, so the queue itself never follows a
        // project switch.
        Queue = new RunQueue(new ProcessRunDispatch(parts.WorkerCommand), new WatchedScope(null));
        _events = new HostEventRaiser(Queue, Callers);
        // The parallel limit is read in the background and not awaited, so the constructor returns
        // before the limit has been applied.
        if (parts.Configuration is { } configuration) _ = Queue.ReadParallelLimitAsync(configuration);
    }

    /// <summary>The windows connected to the host, told of its changes.</summary>
    public RunHostCallers Callers { get; } = new();

    internal RunQueue Queue { get; }

    /// <summary>Completes when the host was asked to shut down, or ended for being idle.</summary>
    public Task Stopped => _stopped.Task;

    public async Task<RunHostStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // _watched is read once into a local, so the status is built from one consistent object.
        var watched = _watched;
        IReadOnlyList<WatchedProjectStatus> projects = watched is null ? [] : [new(watched.Root, watched.Revision, watched.Triggers.ReadOnlyReason)];
        return new RunHostStatus(_parts.Version, projects, await _parts.SignInOf().ConfigureAwait(false),
            Queue.GetRuns().Count(r => !r.IsEnded), _startedAt);
    }

    public Task<IReadOnlyList<HostedRun>> ListRunsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<HostedRun>>([.. Queue.GetRuns().Select(HostedRunOf)]);

    public Task<string> EnqueueAsync(RunOrder order, CancellationToken cancellationToken)
    {
        // A missing profile fails the call, with a message that depends on whether the order named
        // a device at all.
        var profile = ProfileOf(order.ProjectRoot, order.DeviceId)
            ?? throw new InvalidOperationException(order.DeviceId is null
                ? "The run names no device, and the project has none."
                : $"The device '{order.DeviceId}' does not exist.");
        var request = new RunRequest(
            new TestSpec(order.Target, order.Plan, order.TestFiles),
            new SurfaceSpec(profile),
            new RunOrigin(order.Origin, order.OriginDetail),
            order.Label);
        var run = Queue.Enqueue(request, new QueueOptions(
            AgentWorkspace: order.Output, ProjectRoot: order.ProjectRoot, RunId: order.RunId));
        // A new run restarts the idle clock.
        _busyAt = DateTimeOffset.UtcNow;
        return Task.FromResult(run.RunId);
    }

    public Task<IReadOnlyList<string>> ReadConversationAsync(string runId, int from, CancellationToken cancellationToken)
    {
        var run = Queue.Get(runId);
        // An unknown run id gives an empty list, not an error. Otherwise rows are read from index
        // from, at most IRunHost.MaxConversationRows of them, and each row becomes one JSON
        // string.
        IReadOnlyList<string> rows = run is null
            ? []
            : [.. run.Log.Buffer.Since(from, IRunHost.MaxConversationRows).Select(row => JsonSerializer.Serialize(row))];
        return Task.FromResult(rows);
    }

    public Task CancelRunAsync(string runId, CancellationToken cancellationToken)
    {
        Queue.Cancel(runId);
        return Task.CompletedTask;
    }

    /// <summary>Reads which project is watched and runs its triggers; a project no longer watched stops firing.</summary>
    public async Task ReloadProjectsAsync(CancellationToken cancellationToken)
    {
        await _projectsGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var root = await _parts.Projects.ReadAsync().ConfigureAwait(false);
            // The same root keeps its runtime and only re-reads its triggers. A different root
            // disposes the old Watched before building a new one, and a null root leaves nothing
            // watched.
            if (_watched is { } current && WatchedProjectStore.Same(current.Root, root))
            {
                current.Triggers.Reload();
            }
            else
            {
                _watched?.Dispose();
                _watched = root is null ? null : new Watched(root, this);
            }
        }
        finally
        {
            _projectsGate.Release();
        }

        // Raised after the gate is released, on every reload, even when nothing changed.
        _events.StatusChanged();
    }

    public async Task<TriggerSave> SaveTriggersAsync(string projectRoot, TriggerEdit edit, CancellationToken cancellationToken)
    {
        var watched = _watched;
        try
        {
            if (watched is not null && WatchedProjectStore.Same(watched.Root, projectRoot))
            {
                await watched.Triggers.ApplyEditAsync(edit, cancellationToken).ConfigureAwait(false);
                return TriggerSave.Watched;
            }

            // A project the host does not watch is written all the same, through triggers of its own.
            using var triggers = new ProjectTriggers(new WatchedScope(projectRoot), new TriggerLease(TriggerHolder.RunHost));
            await triggers.ApplyEditAsync(edit, cancellationToken).ConfigureAwait(false);
            return TriggerSave.Written;
        }
        catch (TriggersChangedException)
        {
            // A concurrent change to the triggers file is reported to the caller as a result
            // rather than thrown.
            return TriggerSave.ChangedSinceRead;
        }
    }

    /// <summary>The window that used the host goes; the host and its runs go on, and the idle time starts over.</summary>
    public Task KeepRunningAsync(CancellationToken cancellationToken)
    {
        _busyAt = DateTimeOffset.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>Stops the host: its runs are stopped, and <see cref="Stopped"/> completes.</summary>
    public Task ShutdownAsync(CancellationToken cancellationToken)
    {
        // Each unfinished run is only asked to cancel; the method does not wait for any of them to
        // end.
        foreach (var run in Queue.GetRuns().Where(r => !r.IsEnded)) Queue.Cancel(run.RunId);
        _stopped.TrySetResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the host when it has had neither a run nor a watched project for its idle time; says whether it did.
    /// </summary>
    public bool EndIfIdle()
    {
        // Without IdleEnd the host never ends on its own. The method then only reports whether it
        // has already stopped.
        if (_parts.IdleEnd is not { } idle || Stopped.IsCompleted) return Stopped.IsCompleted;
        if (_watched is not null || Queue.GetRuns().Any(r => !r.IsEnded))
        {
            _busyAt = DateTimeOffset.UtcNow;
            return false;
        }

        // With IdleEnd of 10 minutes and _busyAt at 12:00, a check at 12:05 returns false. The
        // first check at or after 12:10 stops the host.
        if (DateTimeOffset.UtcNow - _busyAt < idle) return false;
        _stopped.TrySetResult();
        return true;
    }

    public void Dispose()
    {
        _watched?.Dispose();
        _events.Dispose();
        Queue.Dispose();
    }

    private Profile? ProfileOf(string projectRoot, string? deviceId)
    {
        var own = _parts.ProfilesOf(projectRoot);
        // With no device id, the project's first profile wins, then the first global profile. With
        // an id, a project profile with that id shadows a global one of the same id.
        if (deviceId is null) return own.FirstOrDefault() ?? _parts.Devices.Profiles.FirstOrDefault();
        return own.FirstOrDefault(p => p.Id == deviceId) ?? _parts.Devices.FindById(deviceId);
    }

    /// <summary>
    /// A run with no plan is reported with an empty string, and the queued reason comes from the
    /// queue rather than from the run.
    /// </summary>
    private HostedRun HostedRunOf(Run run) => new(
        run.RunId,
        run.ProjectRoot,
        run.AgentWorkspace,
        run.Target,
        run.Plan ?? "",
        run.ProfileId,
        run.ProfileName,
        run.Source,
        run.SourceDetail,
        run.Status,
        Queue.QueuedReason(run),
        run.StartedAt,
        run.ExecutionStartedAt,
        run.EndedAt,
        run.ResultMessage,
        run.Success,
        run.Failure);

    /// <summary>The watched project: its triggers, held by the host, fired onto the host's queue.</summary>
    private sealed class Watched : IDisposable
    {
        private readonly TriggerRuntime _runtime;

        public Watched(string root, RunHost host)
        {
            Root = root;
            var scope = new WatchedScope(root);
            var lease = new TriggerLease(TriggerHolder.RunHost);
            Triggers = new ProjectTriggers(scope, lease);
            // Revision is what GetStatusAsync reports as TriggersRevision, so each change tells
            // windows to read the triggers again.
            Triggers.Changed += () =>
            {
                Revision++;
                host._events.StatusChanged();
            };
            // Devices for trigger runs are resolved through the host's ProfileOf, bound to this
            // root, just like runs that come in through EnqueueAsync.
            var firer = new TriggerFirer(Triggers, new HostTriggerRunStarter(id => host.ProfileOf(root, id), host.Queue, root));
            var secrets = host._parts.SecretsOf(scope);
            ITriggerPoller[] pollers =
            [
                new ClockTriggerPoller(Triggers, firer),
                new EmailTriggerPoller(Triggers, firer, async () => secrets is null
                    ? new Dictionary<string, string>()
                    : await secrets.GetAllAsync().ConfigureAwait(false)),
                new FileWatchTriggerPoller(Triggers, firer),
            ];
            // A configured interval drives polling at a fixed pace. Otherwise the runtime is built
            // with the triggers and uses its own tick.
            _runtime = host._parts.TriggerInterval is { } interval
                ? new TriggerRuntime(scope, pollers, lease, interval)
                : new TriggerRuntime(scope, pollers, lease, Triggers);
        }

        public string Root { get; }
        public ProjectTriggers Triggers { get; }
        public int Revision { get; private set; }

        public void Dispose()
        {
            // The runtime stops polling before the triggers it reads from are disposed.
            _runtime.Dispose();
            Triggers.Dispose();
        }
    }

    /// <summary>A project that stays the one it is.</summary>
    private sealed class WatchedScope(string? root) : IProjectScope
    {
        public string? CurrentProjectPath { get; } = root;

        /// <summary>
        /// Subscribing does nothing, because this scope's project never changes.
        /// </summary>
        public event Action? Changed
        {
            add { }
            remove { }
        }
    }
}
