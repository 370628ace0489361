using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Run.Headless;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// The runs and the triggers of a process that runs none itself (<c>bridavan mcp</c>): every run goes to this user's
/// run service over its pipe, which is started when a run needs it and none answers; triggers are saved through the
/// run service where it watches the project, and to the project's file otherwise.
/// </summary>
internal sealed class RunServicePorts : IRunExecution, ITriggerEdits, IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(300);

    private readonly Func<CancellationToken, Task<RunHostClient?>> _connect;
    private readonly Func<CancellationToken, Task<RunHostClient>>? _start;
    private readonly string _version;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private RunHostClient? _client;

    /// <param name="connect">Connects to the run service that answers; <c>null</c> when none does.</param>
    /// <param name="start">Starts one, for a run that needs it; <c>null</c> where none can be started.</param>
    /// <param name="version">The version a run service must run to take this process's orders.</param>
    public RunServicePorts(Func<CancellationToken, Task<RunHostClient?>> connect, Func<CancellationToken, Task<RunHostClient>>? start, string version)
    {
        _connect = connect;
        _start = start;
        _version = version;
    }

    /// <summary>The ports over this user's run-service pipe, starting the run service with <paramref name="starter"/>.</summary>
    public static RunServicePorts StartingOverPipe(RunHostStarter starter, string version) =>
        new(ct => RunHostPipe.ConnectAsync(ConnectTimeout, ct), starter.StartAsync, version);

    public async Task<RunHandle> StartAsync(ProjectRoot root, ProjectRunOrder order, CancellationToken cancellationToken = default)
    {
        var host = await HostAsync(start: true, cancellationToken).ConfigureAwait(false)
            ?? throw new ProjectOperationException("No run service runs on this computer, so the run cannot start.");
        var runId = await host.EnqueueAsync(new RunOrder(root.Path, root.Under(order.Target), order.Plan, order.DeviceId,
            null, RunSource.Mcp, order.SourceDetail, order.Label, null, null), cancellationToken).ConfigureAwait(false);
        var run = (await host.ListRunsAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(r => r.RunId == runId);
        return new RunHandle(runId, run is null ? "" : Path.GetFileName(Path.TrimEndingDirectorySeparator(run.AgentWorkspace)));
    }

    public async Task CancelAsync(string runId, CancellationToken cancellationToken = default)
    {
        if (await HostAsync(start: false, cancellationToken).ConfigureAwait(false) is { } host)
            await host.CancelRunAsync(runId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The run as its run service holds it, with up to <paramref name="maxSteps"/> conversation steps from <paramref name="fromStep"/>; <c>null</c> for a run it does not know.</summary>
    public async Task<RunLive> LiveAsync(string runId, int fromStep, int maxSteps, CancellationToken cancellationToken = default)
    {
        if (await HostAsync(start: false, cancellationToken).ConfigureAwait(false) is not { } host)
            return null!;
        var run = (await host.ListRunsAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(r => r.RunId == runId);
        if (run is null)
            return null!;
        IReadOnlyList<string> steps = maxSteps <= 0
            ? []
            : [.. (await host.ReadConversationAsync(runId, Math.Max(0, fromStep), cancellationToken).ConfigureAwait(false)).Take(maxSteps)];
        return new RunLive(run.RunId, run.Status.ToString(), Path.GetFileName(Path.TrimEndingDirectorySeparator(run.AgentWorkspace)),
            steps, Math.Max(0, fromStep) + steps.Count, run.Failure ?? run.ResultMessage ?? run.QueuedReason);
    }

    public async Task<bool> HoldsAsync(ProjectRoot root, string runFolder, CancellationToken cancellationToken = default) =>
        (await ActiveRunsAsync(cancellationToken).ConfigureAwait(false)).Any(r => ProjectRoot.Of(r.ProjectRoot).Equals(root)
            && string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(r.AgentWorkspace)), runFolder, StringComparison.OrdinalIgnoreCase));

    /// <summary>The device profiles the run service's runs use right now, each with why it is busy.</summary>
    public async Task<IReadOnlyDictionary<string, string>> BusyDevicesAsync(CancellationToken cancellationToken = default)
    {
        var busy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var run in await ActiveRunsAsync(cancellationToken).ConfigureAwait(false))
            if (run.ProfileId is { } id)
                busy.TryAdd(id, $"in use by the run of {Path.GetFileName(run.Target)}");
        return busy;
    }

    public async Task<TriggerPlacement> EditAsync(ProjectRoot root, Func<IReadOnlyList<Trigger>, IReadOnlyList<Trigger>> change,
        CancellationToken cancellationToken = default)
    {
        var store = new TriggerStore(root.Path);
        var read = store.Load();
        if (read.ReadOnlyReason is { } reason)
            throw new ProjectOperationException(reason);
        var revision = store.Revision();
        var after = change(read.Triggers);

        var host = await HostAsync(start: false, cancellationToken).ConfigureAwait(false);
        var status = host is null ? null : await host.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        if (host is not null && status!.Projects.Any(p => ProjectRoot.Of(p.Root).Equals(root)))
        {
            // The run service holds the triggers it fires: the edit goes to it, checked against the file read here.
            var edit = TriggerEdit.Of(after, [.. after.Where(t => !read.Triggers.Contains(t))]) with { ExpectedRevision = revision };
            if (await host.SaveTriggersAsync(root.Path, edit, cancellationToken).ConfigureAwait(false) == TriggerSave.ChangedSinceRead)
                throw new ProjectOperationException("The triggers changed while they were edited, so nothing was saved. Read them again and repeat the change.");
            return TriggerPlacement.RunService;
        }

        await store.SaveAsync(after, cancellationToken).ConfigureAwait(false);
        return TriggerPlacement.Nobody;
    }

    public void Dispose() => Interlocked.Exchange(ref _client, null)?.Dispose();

    private async Task<IReadOnlyList<HostedRun>> ActiveRunsAsync(CancellationToken cancellationToken) =>
        await HostAsync(start: false, cancellationToken).ConfigureAwait(false) is { } host
            ? [.. (await host.ListRunsAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.EndedAt is null)]
            : [];

    /// <summary>The run service of this version, connected once and kept; started where <paramref name="start"/> allows.</summary>
    private async Task<IRunHost?> HostAsync(bool start, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _client ??= await _connect(cancellationToken).ConfigureAwait(false)
                ?? (start && _start is not null ? await _start(cancellationToken).ConfigureAwait(false) : null);
            if (_client is null)
                return null;
            var status = await _client.Host.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            if (status.Version != _version)
                throw new ProjectOperationException($"The run service of BridaVan {status.Version} runs on this computer, not this CLI's {_version}. Restart it in BridaVan Desktop's settings, under This computer.");
            return _client.Host;
        }
        finally
        {
            _gate.Release();
        }
    }
}
