using System.Net;
using BridaVan.Models.BridaVan.Generated.Models;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// A client of an <see cref="AgentOSDriver" /> - the agentOS host's API, created by the driver itself. There is no shared client instance across drivers: each <see cref="AgentOSDriver" />
/// holds exactly one <see cref="AgentOSClient" />, addressed by host + port. Connection-variant-specific behaviour is supplied by
/// subclasses overriding the virtual members. The client owns the host's
/// <see cref="AgentOSSession" />s - <i>opening</i> them on the host and <i>surfacing</i> them to observers, who only watch and
/// tear down, never open.
/// <para>
/// "Connected" is purely an agentOS property of this client: whether <see cref="ConnectAsync" /> has established the host
/// connection. The endpoint <see cref="Port" /> being open is a lower-level property, not a state, and not
/// something this client tracks.
/// </para>
/// </summary>
public class AgentOSClient : Client
{
    /// <summary>The name resolved on <see cref="ConnectAsync" />: the machine name for a <c>localhost</c> host, otherwise the
    /// configured host; used to name the driver.</summary>
    private string? _resolvedName;

    /// <summary>
    /// This is null while disconnected. IsConnected and Host are both derived from it, so the two
    /// are always set and cleared together.
    /// </summary>
    private DeviceStatus? _hostStatus;

    /// <summary>
    /// The counter is pre-incremented, so the first session is "sess-1". It is not reset on
    /// disconnect, so ids are never reused within one client.
    /// </summary>
    private int _sessionSeq;

    /// <summary>
    /// Membership in this list is what EnsureSession checks before every action. A session removed
    /// from it can no longer act.
    /// </summary>
    private readonly List<AgentOSSession> _sessions = new();

    /// <summary>
    /// The display is 1 until SetActiveDisplay is called. It is shared by every session on this
    /// client.
    /// </summary>
    private int _activeDisplay = 1;

    public AgentOSClient(string host, int port)
    {
        HostName = host;
        Port = port;
    }

    /// <summary>
    /// The configured host. Held only to construct the driver's own <see cref="Host" /> device status (the connection's
    /// <see cref="DeviceStatus.Name" />).
    /// </summary>
    protected string HostName { get; }

    /// <summary>
    /// The configured port.
    /// </summary>
    protected int Port { get; }

    /// <summary>The computer being driven, when the client was resolved by computer id; <c>null</c> for host/port or
    /// in-process clients.</summary>
    public string? ComputerId { get; set; }


    /// <summary>
    /// The agentOS host's address as <c>host:port</c>, IPv6 bracketed. The driver's <see cref="DeviceStatus.Name" />;
    /// typed subclasses override it to derive it per connection variant.
    /// </summary>
    public virtual string Endpoint => FormatEndpoint(HostName, Port);

    /// <summary>
    /// The resolved connection target, or <c>null</c> when this client isn&apos;t built from one. Overridden by clients
    /// that wrap a managed target.
    /// </summary>
    public virtual ComputerTarget? Target => null;

    /// <inheritdoc />
    public override bool IsConnected => _hostStatus is not null;
    /// <inheritdoc />
    public override DeviceStatus? Host => _hostStatus;

    /// <summary>
    /// The sessions currently open on this client - the host&apos;s session set as seen here. Opened by this client
    /// (<see cref="CreateSession" />); read by observers, who <b>watch</b> them and tear them down, but never open.
    /// </summary>
    public IReadOnlyList<AgentOSSession> Sessions => _sessions;

    /// <summary>
    /// The name resolved during <see cref="ConnectAsync" /> - the machine name for a <c>localhost</c> host, otherwise the
    /// configured host. <c>null</c> until connected.
    /// </summary>
    public string? ResolvedName => _resolvedName;

    /// <summary>
    /// The client&apos;s currently selected display - the single shared attribute every <see cref="AgentOSSession" /> acts on,
    /// and the scope of every display-scoped feature. <see cref="SetActiveDisplay" /> switches it.
    /// </summary>
    public int ActiveDisplay => _activeDisplay;

    /// <summary>
    /// The client&apos;s <see cref="IAgentOs" /> — the action plumbing this driver dispatches through. <c>null</c> when
    /// the driver has no plugged-in layer (e.g. an in-process/local driver), so a Target stays discoverable but its
    /// capabilities are inert until this is set.
    /// </summary>
    public virtual IAgentOs? DeviceLayer => null;

    /// <summary>
    /// How many times <see cref="StartExecution" /> ran.
    /// </summary>
    public int StartExecutionCalls { get; protected set; }


    /// <summary>
    /// How many times <see cref="StopExecution" /> ran.
    /// </summary>
    public int StopExecutionCalls { get; protected set; }

    /// <summary>
    /// How many screenshots this driver requested via <see cref="CaptureScreen" />.
    /// </summary>
    public int CaptureScreenCalls { get; protected set; }

    /// <summary>
    /// How many device mouse-move commands this driver sent.
    /// </summary>
    public int MouseMoveCalls { get; protected set; }

    /// <summary>
    /// How many device click commands this driver sent.
    /// </summary>
    public int ClickCalls { get; protected set; }

    /// <summary>
    /// How many device mouse-down commands this driver sent.
    /// </summary>
    public int MouseDownCalls { get; protected set; }

    /// <summary>
    /// How many device mouse-up commands this driver sent.
    /// </summary>
    public int MouseUpCalls { get; protected set; }

    /// <summary>
    /// How many device type commands this driver sent.
    /// </summary>
    public int TypeCalls { get; protected set; }

    /// <summary>
    /// How many device keyboard-tap commands this driver sent.
    /// </summary>
    public int KeyboardTapCalls { get; protected set; }

    /// <summary>
    /// How many device keyboard-press commands this driver sent.
    /// </summary>
    public int KeyboardPressCalls { get; protected set; }

    /// <summary>
    /// How many device keyboard-release commands this driver sent.
    /// </summary>
    public int KeyboardReleaseCalls { get; protected set; }

    /// <summary>
    /// How many times the driver switched its active display.
    /// </summary>
    public int SetActiveDisplayCalls { get; protected set; }

    /// <inheritdoc />
    public override async Task ConnectAsync(CancellationToken ct = default)
    {
        // Calling this while already connected does nothing, so a driver can call ConnectAsync on
        // every InitAsync.
        if (_hostStatus is not null)
        {
            return;
        }

        // The transport is opened before any state is set. If ConnectCoreAsync throws, the client
        // stays disconnected and a later call retries.
        await ConnectCoreAsync(ct);
        _hostStatus = new DeviceStatus { Name = Endpoint };
        _resolvedName = HostName == "localhost" ? Environment.MachineName : HostName;
        NotifyChanged();
    }

    /// <inheritdoc />
    public override async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (_hostStatus is null)
        {
            return;
        }

        // If DisconnectCoreAsync throws, the client still reports itself connected.
        await DisconnectCoreAsync(ct);
        _hostStatus = null;
        _resolvedName = null;
        NotifyChanged();
    }

    /// <summary>
    /// The transport-specific connection. Base default: a short delay standing in for the connection; subclasses override
    /// this to open their real transport.
    /// </summary>
    protected virtual Task ConnectCoreAsync(CancellationToken ct) => Task.Delay(500, ct);

    /// <summary>The transport-specific teardown. Base default: nothing to close; subclasses override this to close
    /// their transport.</summary>
    protected virtual Task DisconnectCoreAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Create a per-driver session on this client&apos;s host. Creates it here, assigns it an id, and adds it
    /// to this client&apos;s set for observers to see. Its id and metadata come from <see cref="CreateSessionMetadata" />.
    /// </summary>
    internal AgentOSSession CreateSession()
    {
        (var id, object metadata) = this.CreateSessionMetadata();
        // There is no connection check here, so a session can be opened before ConnectAsync has
        // run.
        AgentOSSession session = new AgentOSSession(this, id, metadata);
        this._sessions.Add(session);
        this.NotifyChanged();
        return session;
    }

    /// <summary>
    /// Builds the connection-plan-specific metadata for a newly created session. Base default (addressable host): stamps
    /// <c>sess-N</c> with an empty metadata bag.
    /// </summary>
    protected virtual (string Id, object Metadata) CreateSessionMetadata()
        => ($"sess-{++this._sessionSeq}", new object());

    /// <summary>Forget a session&apos;s per-client tracking so it&apos;s no longer visible in this client&apos;s set.
    /// Returns <c>false</c> when the session was not open here.</summary>
    internal bool RemoveSession(AgentOSSession session)
    {
        // An unknown or already removed session returns false and raises no change event, so
        // removing a session twice does no harm.
        if (!this._sessions.Remove(session))
        {
            return false;
        }

        this.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Begin a Run on <paramref name="session" />, counted by <c>StartExecutionCalls</c>. The session must be open on this client.
    /// </summary>
    internal virtual void StartExecution(AgentOSSession session)
    {
        // EnsureSession throws before the counter moves, so calls from foreign sessions are never
        // counted.
        this.EnsureSession(session);
        this.StartExecutionCalls++;
        this.NotifyChanged();
    }

    /// <summary>
    /// End the Run, counted by <c>StopExecutionCalls</c>. Base default only records the call.
    /// </summary>
    internal virtual void StopExecution(AgentOSSession session)
    {
        // There is no session check, so a Run can still be stopped after its session was removed
        // from this client.
        this.StopExecutionCalls++;
        this.NotifyChanged();
    }

    /// <summary>
    /// Switches the client&apos;s <see cref="ActiveDisplay" /> for the whole client, records the switch and surfaces it
    /// to observers.
    /// </summary>
    public virtual void SetActiveDisplay(AgentOSSession session, int displayId)
    {
        // A driver switches the display for the whole client it shares — it must hold a session on this client to
        // issue the switch.
        this.EnsureSession(session);
        // displayId is not range-checked. The switch applies to every session on this client, not
        // just the caller's.
        this._activeDisplay = displayId;
        this.SetActiveDisplayCalls++;
        this.NotifyChanged();
    }




    /// <summary>
    /// A screenshot of the client&apos;s active display, as PNG bytes. Base default: records the
    /// call and returns empty bytes; subclasses override this to fetch a fresh still.
    /// </summary>
    public virtual byte[] CaptureScreen(AgentOSSession session, int displayId)
    {
        // The session is checked and the call counted before the empty result is returned.
        this.EnsureSession(session);
        this.CaptureScreenCalls++;
        return Array.Empty<byte>();
    }

    /// <summary>
    /// This and the input actions below only check the session and count the call in the base
    /// class. Subclasses override them to send the command.
    /// </summary>
    public virtual void MouseMove(AgentOSSession session, int x, int y)
    {
        this.EnsureSession(session);
        this.MouseMoveCalls++;
    }

    public virtual void Click(AgentOSSession session, MouseButton button, int count = 1)
    {
        this.EnsureSession(session);
        this.ClickCalls++;
    }

    public virtual void MouseDown(AgentOSSession session, MouseButton button)
    {
        this.EnsureSession(session);
        this.MouseDownCalls++;
    }

    public virtual void MouseUp(AgentOSSession session, MouseButton button)
    {
        this.EnsureSession(session);
        this.MouseUpCalls++;
    }

    public virtual void Type(AgentOSSession session, string text, int typingSpeed = 50)
    {
        this.EnsureSession(session);
        this.TypeCalls++;
    }

    public virtual void KeyboardTap(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        this.EnsureSession(session);
        this.KeyboardTapCalls++;
    }

    public virtual void KeyboardPress(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        this.EnsureSession(session);
        this.KeyboardPressCalls++;
    }

    public virtual void KeyboardRelease(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        this.EnsureSession(session);
        this.KeyboardReleaseCalls++;
    }

    /// <summary>
    /// Formats a host/port address as <c>host:port</c>, bracketing IPv6 addresses per RFC 3986 so they stay
    /// distinct from the port separator. <c>localhost</c> maps to <c>127.0.0.1</c>.
    /// </summary>
    public static string FormatEndpoint(string host, int port)
    {
        // The match ignores case. Only the IPv4 loopback address is produced, never ::1.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return $"127.0.0.1:{port}";
        }

        return IPAddress.TryParse(host, out IPAddress? ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{ip}]:{port}"
            : $"{host}:{port}";
    }

    /// <summary>
    /// Connectivity probe of the agentOS endpoint at <paramref name="host" />:<paramref name="port" />, through a throwaway
    /// remote computer target. Touches no client or driver state.
    /// </summary>
    public static Task<bool> ProbeAsync(string host, int port, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        string endpoint = FormatEndpoint(host, port);
        // The target is built just for this probe and nothing keeps a reference to it.
        ComputerTarget probeTarget = new RemoteComputerTarget(endpoint, "Probe " + endpoint, 1, null, false, true);
        return probeTarget.ProbeAsync(timeout, ct);
    }

    protected void EnsureSession(AgentOSSession session)
    {
        // This throws for any session not opened here or already removed, so every session-taking
        // action fails fast on it.
        if (!this._sessions.Contains(session))
        {
            throw new InvalidOperationException($"Session {session.Id} is not open on this client.");
        }
    }
}
