using BridaVan.App;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Cli;
using BridaVan.TestCenter.Services;
using StreamJsonRpc;
using System.Text.Json;
using System.IO;

namespace BridaVan.Operations.Run.Services.RunService;

/// <summary>Keeps the run service running - started at login, kept running like an editor's build server, kept up by this process - and is what this process knows of it.</summary>
public sealed partial class RunHostService : IRunHostEvents, IDisposable
{
  /// <summary>
  /// Public so a caller can match its own wait to the poll that keeps the run service's status
  /// current.
  /// </summary>
  public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

  /// <summary>
  /// Short enough that a probe of a pipe with no one behind it returns quickly; it is also the
  /// pause between probes while waiting for shutdown.
  /// </summary>
  private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(300);
  private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
  /// <summary>
  /// Caps one status-and-runs read, so a run service that accepts the connection but never answers
  /// counts as gone rather than stalling every refresh.
  /// </summary>
  private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
  private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

  private readonly IProjectScope _project;
  private readonly ProjectTriggers _triggers;
  private readonly TriggerLease _lease;
  private readonly WatchedProjectStore _watched;
  private readonly IRunHostInstallation? _installation;
  private readonly Timer? _timer;
  private readonly SemaphoreSlim _refreshGate = new(1, 1);

  // WHY: .NET timers do not wait for the previous callback, so an unanswered call would pile up connections to the run service.
  private readonly NotificationCoalescer _refreshes;

  private readonly Lock _listenersGate = new();
  /// <summary>
  /// Replaced whole under the lock and never changed in place, so a reader can take the reference
  /// and iterate it without holding the lock.
  /// </summary>
  private IReadOnlyList<IRunHostEvents> _listeners = [];
  private RunHostClient? _client;
  /// <summary>
  /// -1 means no watched revision has been seen yet, so the first status that reports one always
  /// reloads the triggers.
  /// </summary>
  private int _triggersRevision = -1;
  private bool _disposed;
  /// <summary>
  /// 0 or 1, swapped with Interlocked so two refreshes finishing together cannot both repair.
  /// </summary>
  private int _repaired; // WHY: One repair per connection, not one per answer.

  // WHY: A snapshot, not a live list - the view renders a list it was given, and one that mutates underneath it garbles mid-paint.
  public IReadOnlyList<HostedRun> Runs { get; private set; } = [];

  public RunHostService(IProjectScope project, ProjectTriggers triggers, WatchedProjectStore watched, IRunHostInstallation? installation = null, bool polls = true, TimeSpan? heartbeat = null)
  {
    // Built before the early return, so an instance made without an installation still has a
    // coalescer and Poll or OnNotified never meet a null one.
    _refreshes = new(RefreshQuietlyAsync);
    _project = project;
    _triggers = triggers;
    _lease = triggers.Lease;
    _watched = watched;
    _installation = installation;
    if (installation == null) return; // WHY: Most tests of companion parts build one without deciding anything about the run service.
    State = RunHostState.NotRunning;

    // WHY: When it watches a project, the run service keeps that project's triggers loaded.
    _project.Changed += OnProjectSwitched;
    // A zero due time polls at once, so State is current shortly after construction instead of a
    // full interval later.
    _timer = polls ? new Timer(Poll, null, TimeSpan.Zero, heartbeat ?? HeartbeatInterval) : null;
  }

  public event Action? Changed;
  public RunHostState State { get; private set; }
  public RunHostStatus? Status { get; private set; }

  public bool CanStart { get => _installation?.Available ?? false; }
  public bool CanRegister { get => _installation?.CanRegister ?? false; }
  public bool IsRegistered { get => _installation?.IsRegistered ?? false; }

  /// <summary>Adds a listener that hears the run service's events.</summary>
  /// <remarks>WHY: An event is all that can cross the connection handle, so report what it means - a new run, which tab it moves to - is handled by the service, and is here once for every view.</remarks>
  public void Listen(IRunHostEvents listener)
  {
    lock (_listenersGate)
    {
      // Copy-on-write: a notification already walking the old list finishes on it and hears the
      // new listener from the next event onwards.
      _listeners = [.. _listeners, listener];
    }
  }

  void IRunHostEvents.RunsChanged() => OnNotified(listener => listener.RunsChanged());
  void IRunHostEvents.ConversationChanged(string runId) => OnNotified(listener => listener.ConversationChanged(runId));
  void IRunHostEvents.StatusChanged() => OnNotified(listener => listener.StatusChanged());

  /// <summary>What runs the triggers and the schedules, or null when the run service is gone.</summary>
  public IRunHost? Host { get => _client?.Host; }

  /// <summary>True when the run service is running and reports a sign-in.</summary>
  public bool TakesManualRuns { get => State == RunHostState.Running && Status?.SignIn != null; }

  /// <summary>What of this project the run service is running - every run of an open project this process does not itself keep running.</summary>
  public IReadOnlyList<HostedRun> ActiveRunsOfOpenProject(IRunQueue? queue = null)
  {
    var root = _project.CurrentProjectPath;
    // Same compares project roots, so two spellings of one root still match.
    return root == null ? [] : [.. Runs.Where(r => r.EndedAt == null && WatchedProjectStore.Same(r.ProjectRoot, root) && queue?.Get(r.RunId) == null)]; // WHY: Finished runs are history, not work in hand; runs the given queue holds are left out.
  }

  /// <summary>Whether the run service runs one of these artifacts - the number beside a card means the run service's, not this process's.</summary>
  public bool IsActive(string agentWorkspace) => Runs.Any(r => r.EndedAt == null && string.Equals(r.AgentWorkspace, agentWorkspace, StringComparison.OrdinalIgnoreCase));

  /// <summary>Whether this is the open project the run service watches.</summary>
  public async Task<bool> WatchesOpenProjectAsync()
  {
    var root = _project.CurrentProjectPath;
    return root != null && await _watched.ContainsAsync(root);
  }

  /// <summary>The project the run service watches, for the view that says it is unreachable.</summary>
  public Task<string?> WatchedProjectAsync() => _watched.ReadAsync();

  /// <summary>Shuts the run service down and makes the wait for it gone.</summary>
  /// <remarks>WHY: Getting the run service back is a question of answers here, not of whether this process wrote to it.</remarks>
  public async Task StopAsync(CancellationToken cancellationToken = default)
  {
    // Shutdown is only asked; the wait below is what proves the run service went away.
    await AskAsync(host => host.ShutdownAsync(cancellationToken));
    // Dropped before waiting so the probes below open fresh connections, not this process's old
    // one.
    Drop();
    await WaitUntilGoneAsync(cancellationToken);
    // WHY: Gone from this handle is not gone from disk - a refresh finishing now would read the running one and put the stopped view back.
    await _refreshGate.WaitAsync(cancellationToken);
    try
    {
      Apply(null, []);
    }
    finally
    {
      _refreshGate.Release();
    }

    Changed?.Invoke();
  }

  // WHY: What it says, not a connection dropped - the run service sitting behind the pipe, ours or another BridaVan version's.
  private static async Task WaitUntilGoneAsync(CancellationToken cancellationToken)
  {
    var deadline = DateTimeOffset.UtcNow + StopTimeout;
    while (DateTimeOffset.UtcNow < deadline)
    {
      using var answering = await RunHostPipe.ConnectAsync(ConnectTimeout, cancellationToken);
      // Null means nothing accepted the connection within ConnectTimeout, so nothing is left to
      // wait for. After StopTimeout the wait gives up without an error.
      if (answering == null) break;
      await Task.Delay(ConnectTimeout, cancellationToken);
    }
  }

  /// <summary>Starts the run service running this process's version - stopping the one another version left behind.</summary>
  public async Task RestartAsync(CancellationToken cancellationToken = default)
  {
    await StopAsync(cancellationToken);
    await StartAsync(cancellationToken);
  }

  /// <summary>Starts the run service at login and starts it now.</summary>
  public async Task RegisterAsync(CancellationToken cancellationToken = default)
  {
    if (_installation == null) return;
    _installation.Register();
    // A run service that is already up only needs to be told to keep running once this process is
    // gone; starting a second one is not needed.
    if (State == RunHostState.NotRunning) await StartAsync(cancellationToken);
    else await AskAsync(host => host.KeepRunningAsync(cancellationToken));
    Changed?.Invoke();
  }

  /// <summary>Stops the run service and starts it at login no more.</summary>
  public async Task UnregisterAsync(CancellationToken cancellationToken = default)
  {
    if (_installation == null) return;
    _installation.Unregister();
    if (State != RunHostState.NotRunning) await StopAsync(cancellationToken);
    Changed?.Invoke();
  }

  /// <summary>Makes the run service watch this project's triggers - or watch nothing.</summary>
  /// <remarks>WHY: That is the whole of the old headless checkbox - an open project fires only while the app is open.</remarks>
  public async Task SetWatchedAsync(bool watched, CancellationToken cancellationToken = default)
  {
    var root = _project.CurrentProjectPath;
    if (root == null) return;
    // Only while some run service answers; when none does, the refresh below leaves the lease with
    // this process.
    if (watched && State != RunHostState.NotRunning) Hold(true, _lease.SaveRoute); // WHY: Embody the lease before the run service is asked to load these triggers, so there is never a moment where neither this process nor any other holds them.
    await _watched.SetAsync(root, watched);
    // The watched-project store is written first, so the run service reads the new choice when it
    // reloads.
    await AskAsync(host => host.ReloadProjectsAsync(cancellationToken));
    await RefreshAsync(cancellationToken);
  }

  /// <summary>What a run of the run service runs has said since its first <c>from</c> lines ran, as the conversation the widget renders.</summary>
  public async Task<IReadOnlyList<ChatMessage>> ReadConversationAsync(string runId, int from, CancellationToken cancellationToken = default)
  {
    var client = _client;
    if (client == null) return [];
    try
    {
      // WHY: The transcript is the run record's own lines, so what the run service saved is what this process renders - there is no second pair of records to drift apart.
      IReadOnlyList<string> lines = await client.Host.ReadConversationAsync(runId, from, cancellationToken);
      // One JSON message per line; a line that deserializes to null is dropped by OfType rather
      // than handed to the view.
      return [.. lines.Select(line => JsonSerializer.Deserialize<ChatMessage>(line)!).OfType<ChatMessage>()];
    }
    catch (Exception ex) when (IsLostConnection(ex))
    {
      Drop();
      return [];
    }
  }

  public async Task CancelAsync(string runId, CancellationToken cancellationToken = default)
  {
    await AskAsync(host => host.CancelRunAsync(runId, cancellationToken));
    await RefreshAsync(cancellationToken);
  }

  /// <summary>Asks the run service what it does - or notices it is gone.</summary>
  public async Task RefreshAsync(CancellationToken cancellationToken = default)
  {
    // Without an installation, this never connects and State keeps its default.
    if (_installation == null || _disposed) return; // WHY: A timer callback can outlive Dispose and reconnect.
    // Serialises refreshes, so two answers cannot be applied out of order and an older snapshot
    // cannot overwrite a newer one.
    await _refreshGate.WaitAsync(cancellationToken);
    try
    {
      var (status, runs) = await ReadAsync(cancellationToken);
      Apply(status, runs);
    }
    finally
    {
      _refreshGate.Release();
    }

    // Raised outside the gate, so a handler that refreshes again cannot deadlock on it.
    Changed?.Invoke();
  }

  private void Poll(object? state) => _refreshes.Request();

  // WHY: A view's answer to an event is only as good as the question behind it - this process asks its own of the run service, instead of every view asking apart.
  private void OnNotified(Action<IRunHostEvents> forward)
  {
    if (_disposed) return; // WHY: The pipe reader can outlive Dispose.
    IReadOnlyList<IRunHostEvents> listeners;
    lock (_listenersGate)
    {
      listeners = _listeners;
    }

    foreach (var listener in listeners)
    {
      try { forward(listener); } catch (Exception ex) when (Boundary.Tolerates(ex)) { } // WHY: One whose view is already gone must not spare the run list what is still shown.
    }

    // Every event also prompts one coalesced refresh, so this process's own State, Runs and lease
    // follow what the run service reported.
    _refreshes.Request();
  }

  private async Task RefreshQuietlyAsync()
  {
    try
    {
      await RefreshAsync();
      await RepairOnceAsync();
    }
    catch (Exception ex) when (Boundary.Tolerates(ex))
    {
      Console.WriteLine($"[RunService] Could not ask the run service: {ex.Message}");
    }
  }

  // WHY: At most once a connection: a service of another version is restarted, and a registered one that is not running is started.
  internal async Task RepairOnceAsync()
  {
    // Set before anything is tried, so a repair already under way is never started a second time.
    if (Interlocked.Exchange(ref _repaired, 1) == 1) return;
    if (!CanStart) return; // WHY: Without an installation, repairing would be this process starting the run service behind its own back.
    try
    {
      switch (State)
      {
        // A restart stops the other version and starts this process's own.
        case RunHostState.OtherVersion: await RestartAsync(); break;
        case RunHostState.NotRunning when IsRegistered: await StartAsync(); break;
      }
    }
    catch (Exception ex) when (Boundary.Tolerates(ex))
    {
      // Cleared on failure only; a success stays marked, so a stop the user asked for later is not
      // undone by the next poll.
      Interlocked.Exchange(ref _repaired, 0);
      throw; // WHY: The next answer tries again; the caller logs the failure.
    }
  }

  private async Task<(RunHostStatus? Status, IReadOnlyList<HostedRun> Runs)> ReadAsync(CancellationToken cancellationToken)
  {
    // Reconnects lazily: a dropped client is replaced at the next refresh, and this object is
    // handed over to receive the run service's events.
    _client ??= await RunHostPipe.ConnectAsync(ConnectTimeout, cancellationToken, events: this);
    var client = _client;
    if (client == null) return (null, []);

    using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    limit.CancelAfter(AnswerTimeout);
    try
    {
      var status = await client.Host.GetStatusAsync(limit.Token);
      var runs = await client.Host.ListRunsAsync(limit.Token);
      return (status, runs);
    }
    catch (Exception ex) when (IsLostConnection(ex) || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
    {
      Drop();
      return (null, []);
    }
  }

  private void Apply(RunHostStatus? status, IReadOnlyList<HostedRun> runs)
  {
    Status = status;
    Runs = runs;
    State = StateOf(status);
    var watched = WatchedOpenProject(status);
    // Taken before Hold so the triggers reload only when who holds them actually changes.
    var wasHeld = _lease.HeldHere;
    // A run service of another version still holds the lease, but with a save route that refuses,
    // so neither process writes the file.
    Hold(watched != null, SaveRouteFor(State));
    HoldsOpenProject = watched != null && State == RunHostState.Running;
    var triggersRevision = watched?.TriggersRevision ?? -1;
    if (wasHeld != _lease.HeldHere || triggersRevision != _triggersRevision)
    {
      _triggersRevision = triggersRevision;
      _triggers.Reload(); // WHY: Picks up the triggers when who holds them or their revision changed.
    }
  }

  /// <summary>Whether the run service, running this version, watches the open project.</summary>
  public bool HoldsOpenProject { get; private set; }

  private static RunHostState StateOf(RunHostStatus? status)
  {
    if (status == null) return RunHostState.NotRunning;
    // Any version string different from this app's counts as OtherVersion, whether newer or older.
    return status.Version == AppVersion.Version ? RunHostState.Running : RunHostState.OtherVersion;
  }

  private WatchedProjectStatus? WatchedOpenProject(RunHostStatus? status)
  {
    var root = _project.CurrentProjectPath;
    if (root == null || status == null) return null;
    return status.Projects.FirstOrDefault(p => WatchedProjectStore.Same(p.Root, root));
  }

  private void Hold(bool byRunHost, Func<TriggerEdit, CancellationToken, Task> saveRoute)
  {
    if (byRunHost) _lease.HandOverToRunHost(saveRoute);
    else _lease.TakeBack();
  }

  /// <summary>Keeps an open project's triggers out of every save when no run service or another version of it runs them.</summary>
  private Func<TriggerEdit, CancellationToken, Task> SaveRouteFor(RunHostState state) => state == RunHostState.Running ? SaveThroughHostAsync : (_, _) => RefuseSaveAsync();

  private static Task RefuseSaveAsync() => throw new IOException("A run service of another version of BridaVan Desktop runs this project's triggers, so the triggers were not saved. Restart the run service in the settings, under This computer, and save again.");

  // WHY: The save is only taken if the service's running copy is exactly what this process last saved; a busy answer means another edit came first, so a retry reapplies to the current file rather than overwriting it.
  private async Task SaveThroughHostAsync(TriggerEdit edit, CancellationToken cancellationToken)
  {
    // The pattern checks take copies of the client and root, so a Drop on another thread cannot
    // clear them between the check and the call.
    if (_project.CurrentProjectPath is not { } root || _client is not { } client) throw new IOException("The run service is gone, so the triggers were not saved. Save again.");
    TriggerSave answer;
    try
    {
      answer = await client.Host.SaveTriggersAsync(root, edit, cancellationToken);
    }
    catch (Exception ex) when (IsLostConnection(ex))
    {
      Drop();
      throw new IOException("The run service stopped while it saved the triggers. Save again.", ex);
    }

    // Busy is not retried here; the user saves again and the edit is applied to the file as it is
    // now.
    if (answer == TriggerSave.ChangedSinceRead) throw new IOException("The triggers changed in another BridaVan process, so they were not saved. Save again.");
  }

  /// <summary>Asks the run service to do something - when the connection is already gone, there is no one to do it.</summary>
  /// <remarks>WHY: The caller's view already lost its connection in the same moment; hiding it every user action would say nothing.</remarks>
  private async Task AskAsync(Func<IRunHost, Task> ask)
  {
    var client = _client;
    if (client == null) return;

    try
    {
      await ask(client.Host);
    }
    catch (Exception ex) when (IsLostConnection(ex))
    {
      Drop();
    }
  }

  /// <summary>
  /// These three are read as the pipe or its other end going away; any other exception reaches the
  /// caller.
  /// </summary>
  private static bool IsLostConnection(Exception ex) => ex is ConnectionLostException or IOException or ObjectDisposedException;

  /// <summary>
  /// The swap means two callers that both see a lost connection dispose the client only once.
  /// </summary>
  private void Drop() => Interlocked.Exchange(ref _client, null)?.Dispose();

  private void OnProjectSwitched() => _refreshes.Request();

  public void Dispose()
  {
    // Set first, so a timer callback or pipe event running now returns early instead of
    // reconnecting.
    _disposed = true;
    _project.Changed -= OnProjectSwitched;
    _timer?.Dispose();
    // Passing false means TakeBack runs, so the null save route is never handed to the lease.
    Hold(false, null!); // WHY: Let go, but with nothing to install where the triggers come from - this process is ending.
    Drop();
  }
}
