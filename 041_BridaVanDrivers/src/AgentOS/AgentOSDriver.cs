using System.Diagnostics;
using BridaVan.Models.BridaVan.Generated.Models;
using BridaVan.Tools.Computer;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// An agentOS computer. A <see cref="Driver" />: the controller-facing, platform-agnostic counterpart of the agentOS
/// <see cref="AgentOSClient" /> it holds as <see cref="Client" />. The <see cref="Client" /> is the layer that talks to the host; the driver holds that client
/// together with its <see cref="AgentOSDriverConfig" />, and exposes the Driver lifecycle and Target list to the controller.
/// Transient consumers <b>join</b> a driver via <see cref="Client" /> (or construct a client from
/// <see cref="Config" />) and detach; on <see cref="DestroyAsync" /> the driver closes its session and stops following the client.
/// </summary>
public sealed class AgentOSDriver : Driver
{
    private readonly AgentOSClient _client;

    private readonly AgentOSDriverConfig _config;

    private AgentOSSession? _agentOSSession;

    /// <summary>
    /// The user session held by this driver, set in <see cref="InitAsync" /> when the config requests one and cleared in
    /// <see cref="DestroyAsync" />.
    /// </summary>
    private AcquiredUserSession? _activeUserSession;

    private bool _destroyed;

    public AgentOSDriver(AgentOSClient client, AgentOSDriverConfig config)
    {
        _client = client;
        _config = config;
        // Client changes are re-raised as driver changes from construction onward. The
        // subscription is undone in DestroyAsync.
        _client.Changed += NotifyChanged;
    }

    /// <summary>
    /// The underlying client layer. Transient consumers hold this reference to talk to the host, rather than
    /// constructing their own.
    /// </summary>
    public AgentOSClient Client => _client;

    /// <summary>
    /// The client&apos;s device <see cref="IAgentOs" /> — the action plumbing this driver dispatches through. <c>null</c>
    /// when the driver has no plugged-in layer (e.g. an in-process/local driver); its Target stays discoverable but its
    /// capabilities are inert until a layer is set.
    /// </summary>
    public IAgentOs? DeviceLayer => _client.DeviceLayer;

    /// <summary>
    /// The connection + driver config used to build the client; a consumer can construct a fresh <see cref="AgentOSClient" />
    /// from it.
    /// </summary>
    public AgentOSDriverConfig Config => _config;

    /// <summary>
    /// The agentOS host's address as <c>host:port</c>, IPv6 bracketed. The driver&apos;s <see cref="Host" />
    /// <see cref="DeviceStatus.Name" />.
    /// </summary>
    public string Endpoint => _client.Endpoint;

    /// <summary>
    /// Whether <see cref="DestroyAsync" /> has been called.
    /// </summary>
    public bool IsDestroyed => _destroyed;

    /// <inheritdoc />
    public override DeviceStatus? Host => _client.Host;

    /// <inheritdoc />
    public override IReadOnlyList<Target> Targets
    {
        get
        {
            // There are no targets until the client is connected and the driver's session is open.
            // The list is empty again after DestroyAsync.
            if (_client.Host is null || _agentOSSession is null)
            {
                return Array.Empty<Target>();
            }

            // Each read builds new capability instances bound to the current session, so none
            // outlives a destroy.
            return [new Target { Name = "primary", Locator = _config.Display, Capabilities = BuildCapabilities(_client, _agentOSSession) }];
        }
    }

    /// <summary>
    /// This driver&apos;s own session, opened on the host via <see cref="InitAsync" />. <c>null</c> until initialized
    /// and after <see cref="DestroyAsync" />.
    /// </summary>
    public AgentOSSession? AgentOSSession => _agentOSSession;

    /// <summary>
    /// The user session this driver holds against its host — who it is, where its session lives and how it is surfaced.
    /// Resolved once in <see cref="InitAsync" /> when the config requests a user session and cleared in
    /// <see cref="DestroyAsync" />; <c>null</c> otherwise.
    /// </summary>
    public AcquiredUserSession? ActiveUserSession => _activeUserSession;

    /// <inheritdoc />
    public override DriverStatus Status => new AgentOSDriverStatus(_client.IsConnected, this.AgentOSSession, this._config.UserSession is not null, this.ActiveUserSession);

    /// <inheritdoc />
    public override async Task InitAsync(CancellationToken ct = default)
    {
        // This returns at once when the client is already connected, so repeated InitAsync calls
        // are cheap.
        await _client.ConnectAsync(ct);

        // Default the device label to the resolved host name, unless the
        // config/registration already set an explicit label.
        if (string.IsNullOrEmpty(Name) && _client.ResolvedName is { } hostName)
        {
            // An explicit label is kept. Only an empty name is filled from the resolved host.
            Name = hostName;
        }

        // Open the driver's own session on the host. Created once — an already-open session is reused — so repeated
        // Init calls don't leak sessions.
        _agentOSSession ??= _client.CreateSession();

        // The session's user, resolved once and reported on the driver's status.
        if (this._config.UserSession is { } userSession && this._activeUserSession is null)
        {
            // Give the freshly acquired session a moment to settle before the first attach.
            await Task.Delay(100, ct);
            // WindowsSessionId is the session of this process. VirtualDisplayId is left null here.
            this._activeUserSession = new AcquiredUserSession(
                Username: ResolveUsername(userSession.Acquire),
                WindowsSessionId: Process.GetCurrentProcess().SessionId,
                Mode: userSession.Mode);
            // The user session appears on Status, so observers are told about it explicitly.
            this.NotifyChanged();
        }

        // Pin the driver&apos;s display to the configured Display id; unset leaves the client&apos;s display untouched.
        if (this._config.Display.Id is { } displayId)
        {
            // This switches the display for the whole shared client, so every other session on it
            // acts on the new display too.
            this._client.SetActiveDisplay(this._agentOSSession, displayId);
        }
    }

    /// <inheritdoc />
    public override Task DestroyAsync(CancellationToken ct = default)
    {
        // A second call does nothing and raises no further change events.
        if (_destroyed)
        {
            return Task.CompletedTask;
        }

        _destroyed = true;
        // Unsubscribing first keeps RemoveSession's client event from being forwarded, so
        // observers get the single notification raised below.
        _client.Changed -= NotifyChanged;

        // The client is not disconnected here. It stays connected for anyone else holding it.
        if (_agentOSSession is not null)
        {
            // The result is ignored. A session already removed from the client is not an error.
            _client.RemoveSession(_agentOSSession);
            _agentOSSession = null;
        }

        // Release the per-driver user session.
        this._activeUserSession = null;
        this.NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Open a Run on this driver&apos;s session. Throws if the driver hasn&apos;t been initialized.
    /// </summary>
    public AgentOSExecution BeginRun()
    {
        // This throws both before InitAsync and after DestroyAsync, since the session is null in
        // both cases.
        return this._agentOSSession is not null
            ? this._agentOSSession.BeginExecution()
            : throw new InvalidOperationException("Driver must be initialized (InitAsync) before beginning a Run.");
    }

    /// <summary>
    /// Resolves the session&apos;s user for the driver status: the user of an interactive acquisition, otherwise the
    /// current process&apos;s user.
    /// </summary>
    private static string ResolveUsername(UserSessionAcquisition acquire)
        => acquire is InteractiveAcquisition interactive
            ? interactive.Username
            : Environment.UserName;

    /// <summary>
    /// The device-layer capabilities over <paramref name="session" />, each captured with the driver&apos;s client so it
    /// can dispatch to it: screenshot + mouse-move/click/down/up + type + keyboard-tap/press/release.
    /// </summary>
    private static IReadOnlyList<Capability> BuildCapabilities(AgentOSClient client, AgentOSSession session)
        =>
        [
            new ScreenshotCapability(client, session),
            new MouseMoveCapability(client, session),
            new ClickCapability(client, session),
            new MouseDownCapability(client, session),
            new MouseUpCapability(client, session),
            new TypeCapability(client, session),
            new KeyboardTapCapability(client, session),
            new KeyboardPressCapability(client, session),
            new KeyboardReleaseCapability(client, session),
        ];
}
