using System.Collections.Concurrent;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Tools.BridaVanController;
using BridaVan.Imaging;
using BridaVan.Tools.Computer;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// A AgentOS desktop reachable over the network: the <c>(host, port)</c> behind the device API.
/// One client owns one transport; <see cref="AgentOSSession"/>s are opened on it. Connecting is
/// idempotent: any number of drivers may adopt the same client.
/// </summary>
public class AgentOSClient : Client
{
    // A fake connect delay, so asynchronous connecting is exercised; real transports override ConnectCoreAsync.
    private static readonly TimeSpan FakeConnectDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Null until ConnectAsync completes; IsConnected and Host both read this field, so it is the
    /// single source of connection state.
    /// </summary>
    private DeviceStatus? _hostStatus;
    private readonly List<AgentOSSession> _sessions = [];
    private string? _resolvedName;
    /// <summary>
    /// Only grows, so session ids on one client never repeat even after sessions are removed; it is
    /// not thread-safe.
    /// </summary>
    private int _sessionSeq;
    /// <summary>
    /// Starts at 1 to match the factory's default display id, and is overwritten by
    /// SetActiveDisplayAsync.
    /// </summary>
    private int _activeDisplay = 1;

    public AgentOSClient(string host, int port)
    {
        HostName = host;
        Port = port;
    }

    protected string HostName { get; }

    protected int Port { get; }

    /// <summary>
    /// The id of the computer this client is made for, used in target names and error messages.
    /// </summary>
    public string? ComputerId { get; set; }

    /// <summary>
    /// The companion client spec, when this client reaches a companion's controller.
    /// </summary>
    public CompanionClientSpec? Companion { get; set; }

    /// <summary>
    /// The controller's name for the companion's target. Stable per profile.
    /// </summary>
    public string? CompanionTargetName { get; set; }

    /// <summary>
    /// The controller binary configured for this desktop.
    /// </summary>
    public string? ControllerPath { get; set; }

    /// <summary>
    /// The transport endpoint, dialable form (<c>host:port</c>, IPv6 bracketed).
    /// </summary>
    public override string Endpoint => FormatEndpoint(HostName, Port);

    /// <summary>
    /// The BridaVan Controller endpoint this client reaches, if any; none without a transport.
    /// </summary>
    public virtual ControllerEndpoint? ControllerEndpoint => null;

    public override bool IsConnected => _hostStatus != null;

    /// <summary>
    /// The host's status. Null when disconnected.
    /// </summary>
    public override DeviceStatus? Host => _hostStatus;

    public IReadOnlyList<AgentOSSession> Sessions => _sessions;

    /// <summary>
    /// A client with no open sessions counts as idle, whether or not it is connected.
    /// </summary>
    public override bool IsIdle => _sessions.Count == 0;

    /// <summary>
    /// The name of the other end, resolved on connect: the machine name for loopback hosts,
    /// otherwise the host name.
    /// </summary>
    public string? ResolvedName => _resolvedName;

    /// <summary>
    /// The display last set on this client.
    /// </summary>
    public int ActiveDisplay => _activeDisplay;

    /// <summary>
    /// Execution leases begun on this client: one per run that has leased its target.
    /// </summary>
    public int StartExecutionCalls { get; protected set; }

    /// <summary>
    /// Execution leases ended on this client.
    /// </summary>
    public int StopExecutionCalls { get; protected set; }

    /// <summary>
    /// Display switches applied on this client.
    /// </summary>
    public int SetActiveDisplayCalls { get; protected set; }

    public override async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // An existing status means a connect already finished; a second ConnectCoreAsync would
        // open the transport twice.
        if (_hostStatus != null)
        {
            return; // Idempotent: several pool members may adopt one running connection.
        }

        // Status is set only after the core connect returns, so a cancelled or failed connect
        // leaves the client disconnected and a retry runs the core connect again.
        await ConnectCoreAsync(cancellationToken);
        _hostStatus = new DeviceStatus { Name = Endpoint };
        // Loopback hosts resolve to this machine's name, so a "localhost" profile shows the real
        // machine rather than a loopback label.
        _resolvedName = AgentOSClientSpec.IsLoopbackHost(HostName) ? Environment.MachineName : HostName;
        NotifyChanged();
    }

    public override async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_hostStatus == null)
        {
            return; // Idempotent.
        }

        // State is cleared only after the core disconnect succeeds; if it throws, the client still
        // reports connected.
        await DisconnectCoreAsync(cancellationToken);
        _hostStatus = null;
        _resolvedName = null;
        NotifyChanged();
    }

    protected virtual Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // The token cancels the delay, which makes ConnectAsync throw before any state is set.
        return Task.Delay(FakeConnectDelay, cancellationToken);
    }

    protected virtual Task DisconnectCoreAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    // --- Session management (no live transport in the fake) ---

    /// <summary>
    /// Opens a new session on this client.
    /// </summary>
    internal AgentOSSession CreateSession()
    {
        var (id, session) = CreateSessionMetadata();
        var created = new AgentOSSession(this, id, session);
        _sessions.Add(created);
        NotifyChanged();
        return created;
    }

    /// <summary>
    /// The metadata the new session reports: a numeric id and an opaque session object.
    /// </summary>
    protected virtual (string Id, object Session) CreateSessionMetadata()
    {
        // Pre-increment gives ids from "sess-1", e.g. a third session is "sess-3".
        return ($"sess-{++_sessionSeq}", new object());
    }

    internal bool RemoveSession(AgentOSSession session)
    {
        // Removing an unknown or already removed session returns false and raises no change
        // notification.
        if (!_sessions.Remove(session))
        {
            return false;
        }

        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Begins execution in the session — overridden by the transports to carry the call.
    /// </summary>
    /// <param name="session">The session to lease in.</param>
    internal virtual Task StartExecutionAsync(AgentOSSession session)
    {
        // Throws if the session was never created here or has been removed, so a lease cannot
        // begin on a closed session.
        EnsureSession(session);
        StartExecutionCalls++;
        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends execution in the session, releasing its hold — overridden by the transports
    /// to carry the call.
    /// </summary>
    /// <param name="session">The session to release.</param>
    internal virtual Task StopExecutionAsync(AgentOSSession session)
    {
        // Unlike the start call, this skips EnsureSession, so a lease can still end after its
        // session was removed.
        StopExecutionCalls++;
        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the operating display. Fakes count the calls; real transports carry the call.
    /// </summary>
    /// <param name="session">The session that scopes the call on transports.</param>
    /// <param name="displayId">The display to operate on.</param>
    public virtual Task SetActiveDisplayAsync(AgentOSSession session, int displayId)
    {
        EnsureSession(session);
        // The display is recorded before the call counter, and both happen only after the session
        // check passes.
        _activeDisplay = displayId;
        SetActiveDisplayCalls++;
        NotifyChanged();
        return Task.CompletedTask;
    }

    // --- Device operations: without a live transport, every call reports the device unreachable ---

    internal virtual bool HasDevice => false;

    internal virtual Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        // Throws synchronously rather than returning a faulted task, so callers see the error at
        // the call site.
        throw NoDevice();
    }

    internal virtual Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task ClickAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task MouseDownAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task MouseUpAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task RunCommandAsync(string command, int timeoutMs = 30000, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<int> SetActiveWindowAsync(long processId, long windowId, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<IReadOnlyList<string>> GetFileNamesAsync(string absoluteDirectoryPath, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    internal virtual Task<byte[]> GetFileAsync(string path, CancellationToken cancellationToken = default)
    {
        throw NoDevice();
    }

    /// <summary>
    /// The error every device operation reports while no controller is connected.
    /// </summary>
    protected DeviceUnreachableException NoDevice()
    {
        return new DeviceUnreachableException(
            "The connection to the computer '" + (ComputerId ?? Endpoint)
            + "' could not be established: its controller is not connected. Connect the device in the Device Center, then start the run again.",
            null);
    }

    /// <summary>
    /// Dialable <c>host:port</c>: IPv6 literals bracketed, loopback alias canonicalized.
    /// </summary>
    public static string FormatEndpoint(string host, int port)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return $"127.0.0.1:{port}";
        }

        // IPv6 literals need brackets so the port separator is not read as part of the address,
        // e.g. "::1" on port 80 becomes "[::1]:80". Host names and IPv4 pass through unchanged.
        return System.Net.IPAddress.TryParse(host, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{address}]:{port}"
            : $"{host}:{port}";
    }

    /// <summary>
    /// Reachability probe of a controller endpoint — not driver connection verification.
    /// </summary>
    /// <param name="host">The host to probe.</param>
    /// <param name="port">The port to probe.</param>
    /// <param name="timeout">The probe timeout; undefined defers to the probe's default.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public static Task<bool> ProbeAsync(string host, int port, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // The same formatted endpoint serves as both the address and the display label.
        var endpoint = new RemoteControllerEndpoint(
            FormatEndpoint(host, port),
            "Probe " + FormatEndpoint(host, port));
        return endpoint.ProbeAsync(timeout, cancellationToken);
    }

    protected void EnsureSession(AgentOSSession session)
    {
        // Membership is checked by reference against this client's list, so a session from another
        // client fails here.
        if (!_sessions.Contains(session))
        {
            throw new InvalidOperationException($"Session {session.Id} is not open on this client.");
        }
    }
}
