using System.Diagnostics;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Tools;
using BridaVan.Surface;
using BridaVan.Tools.Computer;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// A configured display locator.
/// </summary>
/// <param name="Display">The operating display; a null id keeps the host's display.</param>
/// <param name="UserSession">The configured user session, if any.</param>
/// <param name="TargetName">The target's name; null falls back to the computer id or the endpoint.</param>
public sealed record AgentOSDriverConfig(
    DisplayLocator Display,
    UserSession? UserSession = null,
    string? TargetName = null);

/// <summary>
/// The AgentOS driver type: one computer on a host, reached through its controller. Its named
/// targets number at most one — one desktop per host.
/// </summary>
public sealed class AgentOSDriver : Driver
{
    /// <summary>
    /// The target class this device serves: a whole desktop.
    /// </summary>
    public const string TargetClass = "desktop";

    private readonly AgentOSClient _client;
    private readonly AgentOSDriverConfig _config;
    private AgentOSSession? _agentOSSession;
    private AcquiredUserSession? _activeUserSession;
    private bool _destroyed;
    private ComputerTarget? _target;
    private AgentOSExecution? _lease;

    public AgentOSDriver(AgentOSClient client, AgentOSDriverConfig config)
    {
        // Driver changes are forwarded to the target, which is created lazily and may still be
        // null.
        Changed += () => _target?.NotifyChanged();
        _client = client;
        _config = config;

        // Forward client state changes.
        _client.Changed += NotifyChanged;
    }

    public override AgentOSClient Client => _client;

    public AgentOSDriverConfig Config => _config;

    public string Endpoint => _client.Endpoint;

    public override bool IsDestroyed => _destroyed;

    public override DeviceStatus? Host => _client.Host;

    /// <summary>
    /// Targets stay empty until the client is connected and a session is open, i.e. until InitAsync
    /// has run.
    /// </summary>
    public override IReadOnlyList<ITarget> Targets =>
        _client.Host != null && _agentOSSession != null ? [Target] : [];

    /// <summary>
    /// The device's named target — whole desktop.
    /// </summary>
    internal ComputerTarget Target => _target ??= new ComputerTarget(
        _client,
        () => _config.TargetName ?? _client.ComputerId ?? NameOr(Endpoint),
        () => ScreenTargets.StateOf(_destroyed, _client.Host != null && _agentOSSession != null));

    public AgentOSSession? AgentOSSession => _agentOSSession;

    /// <summary>
    /// The session whose user hosts, observes, and executes.
    /// </summary>
    public AcquiredUserSession? ActiveUserSession => _activeUserSession;

    public override IDriverStatus Status => new AgentOSDriverStatus(
        _client.IsConnected, AgentOSSession, _config.UserSession != null, ActiveUserSession);

    public override async Task InitAsync(CancellationToken cancellationToken = default)
    {
        await _client.ConnectAsync(cancellationToken);
        // DestroyAsync may run during the connect await; returning here keeps an abandoned driver
        // from opening a session.
        if (_destroyed)
        {
            return; // The instance was abandoned while connecting.
        }

        // The name defaults to the name resolved for the other end.
        if (string.IsNullOrEmpty(Name) && _client.ResolvedName is { } resolvedName)
        {
            Name = resolvedName;
        }

        // The ??= keeps a repeated InitAsync from opening a second session on the shared client.
        _agentOSSession ??= _client.CreateSession();
        if (_config.UserSession is { } configured && _activeUserSession == null)
        {
            await Task.Delay(PollInterval, cancellationToken);
            // The session id is this process's own Windows session, whichever acquisition was
            // configured.
            _activeUserSession = new AcquiredUserSession(
                ResolveUsername(configured.Acquire),
                Process.GetCurrentProcess().SessionId,
                configured.Mode);
            NotifyChanged();
        }

        // A destroy may also land during the user-session delay, so this is checked again before
        // the display is set.
        if (_destroyed)
        {
            return;
        }

        // Apply the configured display, if one is set.
        if (_config.Display.Id is { } display)
        {
            await _client.SetActiveDisplayAsync(_agentOSSession, display);
        }
    }

    public override async Task DestroyAsync(CancellationToken cancellationToken = default)
    {
        if (_destroyed)
        {
            return;
        }

        // The flag is set first so a concurrent InitAsync sees it at its next check.
        _destroyed = true;
        // Unhooked before the session is removed, so that removal does not call back into this
        // destroyed driver.
        _client.Changed -= NotifyChanged;
        if (_agentOSSession != null)
        {
            await _agentOSSession.DisposeAsync();
            // The session is disposed before it leaves the client, so its disposal can still pass
            // the client's session checks.
            _client.RemoveSession(_agentOSSession);
            _agentOSSession = null;
        }

        _activeUserSession = null;
        NotifyChanged();
    }

    /// <summary>
    /// Leases the desktop for a run by beginning execution in the driver's session.
    /// </summary>
    public override async Task LeaseTargetAsync()
    {
        if (_agentOSSession == null)
        {
            throw new InvalidOperationException(
                "Driver must be initialized (InitAsync) before beginning a Run.");
        }

        _lease = await _agentOSSession.BeginExecutionAsync();
    }

    public override async Task ReleaseTargetAsync()
    {
        var lease = _lease;
        if (lease == null)
        {
            return; // Never leased; nothing to release.
        }

        // The field is cleared before disposal so a second release returns early and nothing is
        // disposed twice.
        _lease = null;
        await lease.DisposeAsync();
    }

    /// <summary>
    /// The username recorded for an acquisition: the interactive acquisition's user, otherwise
    /// the current user.
    /// </summary>
    private static string ResolveUsername(IUserSessionAcquisition acquire)
    {
        return acquire is InteractiveAcquisition interactive ? interactive.Username : Environment.UserName;
    }

    /// <summary>
    /// How long the fake takes to acquire a user session. The acquired session is stamped with
    /// the process's actual session id.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
}
