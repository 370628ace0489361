using System.Net;
using BridaVan.Reporting;
using BridaVan.Tools;
using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;
using Grpc.Core;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Real-device implementation of <see cref="AgentOSClient"/>.
/// <para>
/// Builds a <see cref="BridaVan.Tools.BridaVanController.ComputerTarget"/> (a <c>LocalComputerTarget</c>
/// for loopback hosts, otherwise a <c>RemoteComputerTarget</c>) and delegates device work to a
/// <see cref="MultiComputerTargetAgentOs"/> connected to it.
/// </para>
/// <para>
/// <c>ConnectAsync</c> on loopback probes the port and attaches when something is already listening,
/// otherwise autostarts, using the optional <see cref="ControllerPathProvider"/> override path.
/// Any other host is attached via <see cref="BridaVan.Tools.BridaVanController.RemoteComputerTarget"/>,
/// optionally through the proxy.
/// </para>
/// </summary>
public sealed class ControllerAgentOSClient : AgentOSClient
{
    /// <summary>Display targeted at connect time (1-based).</summary>
    private readonly int _initialDisplay;

    /// <summary>Whether a remote target is reached through the proxy.</summary>
    private readonly bool _useProxy;

    /// <summary>Whether the gRPC port is already open — decides attach vs autostart for loopback.</summary>
    private readonly Func<string, int, CancellationToken, Task<bool>> _portProbe;

    private MultiComputerTargetAgentOs? _sdkClient;
    private ComputerTarget? _target;
    private bool _processExitHooked;

    /// <summary>
    /// Probe timeout for the attach-vs-spawn decision — generous for loopback, since a slow
    /// answer must never mean "not running" (a refused port returns near-instantly anyway).
    /// </summary>
    private static readonly TimeSpan AttachProbeTimeout = TimeSpan.FromMilliseconds(500);

    public ControllerAgentOSClient(
        string host,
        int port,
        int initialDisplay = 1,
        bool useProxy = false,
        Func<CancellationToken, Task<string?>>? controllerPathProvider = null,
        Func<string, int, CancellationToken, Task<bool>>? portProbe = null)
        : base(host, port)
    {
        _initialDisplay = initialDisplay;
        _useProxy = useProxy;
        ControllerPathProvider = controllerPathProvider;
        _portProbe = portProbe ?? DefaultProbeAsync;
    }

    /// <summary>
    /// Optional loopback-spawn Controller-binary path. Consulted by
    /// <see cref="DecideStartupAsync"/> only when it will spawn; when null or blank the
    /// default path is used.
    /// </summary>
    internal Func<CancellationToken, Task<string?>>? ControllerPathProvider { get; }

    /// <summary>Device surface on the connected target; null when disconnected.</summary>
    public override IAgentOs DeviceLayer => _sdkClient!;

    /// <summary>The connected target; null when disconnected.</summary>
    public override ComputerTarget? Target => _target;

    public override string Endpoint => _target?.Address ?? base.Endpoint;

    protected override async Task ConnectCoreAsync(CancellationToken ct)
    {
        // The address is formatted once and reused as both the target address and its display
        // name.
        var address = FormatEndpoint(HostName, Port);
        ComputerTarget target;
        if (IsLoopback(HostName))
        {
            // Loopback: attach to a running AgentOS if one's already listening,
            // else autostart it.
            var (autostart, controllerPath) = await DecideStartupAsync(HostName, Port, ct);
            target = new LocalComputerTarget(
                "Local computer target " + address,
                new BridaVanControllerOptions
                {
                    ServerAddress = address,
                    ServerAutostart = autostart,
                    ControllerPath = controllerPath,
                },
                snapshotBasePath: null,
                adoptUsedScreen: true,
                initialDisplay: _initialDisplay,
                id: ComputerId);
        }
        else
        {
            // Any other host: attach to the external controller.
            target = new RemoteComputerTarget(
                address,
                "Remote computer target " + address,
                _initialDisplay,
                ComputerId,
                proxy: _useProxy);
        }

        // The client is built around exactly one target; nothing is stored on this instance until
        // the connect succeeds.
        var client = new MultiComputerTargetAgentOs(null, 1, [target], null);
        try
        {
            // Translate turns busy, unreachable and bad-argument failures into the device
            // exceptions before the catch below disposes and rethrows them.
            await Translate(() => client.ConnectAsync(ct));
        }
        catch
        {
            // Don't leak a half-open client when the connect fails.
            await TryDisposeAsync(client);
            throw;
        }

        // Client and target are assigned together so DeviceLayer and Target never describe
        // different connections.
        _sdkClient = client;
        _target = target;
        // Best-effort local cleanup on a clean parent exit.
        if (!_processExitHooked)
        {
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            _processExitHooked = true;
        }
    }

    protected override async Task DisconnectCoreAsync(CancellationToken ct)
    {
        var client = _sdkClient;
        if (client is null)
        {
            return;
        }

        // State is cleared before the remote disconnect, so the instance reads as disconnected
        // even if that call throws.
        _sdkClient = null;
        _target = null;
        // Unhooking here lets a later connect hook again and stops the exit handler from running
        // against a released client.
        if (_processExitHooked)
        {
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            _processExitHooked = false;
        }

        await Translate(() => client.DisconnectAsync(ct));
    }

    /// <summary>
    /// Best-effort, synchronous cleanup on a clean parent exit: disconnects the client without
    /// blocking the exiting process for long (bounded wait). No-op when already disconnected.
    /// </summary>
    private void OnProcessExit(object? sender, EventArgs e)
    {
        var client = _sdkClient;
        if (client is null)
        {
            return;
        }

        try
        {
            // The two-second bound keeps a hung device from stalling process shutdown.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Blocking is needed because ProcessExit handlers are synchronous.
            client.DisconnectAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch
        {
            // Never surface teardown noise out of a process-exit hook.
        }
    }

    protected override (string SessionId, object? Metadata) CreateSessionMetadata()
    {
        // The same generated id serves as both session id and metadata.
        var metadataSessionId = Guid.NewGuid().ToString();
        return (metadataSessionId, metadataSessionId);
    }

    internal override void StartExecution(AgentOSSession session)
    {
        EnsureSession(session);
        // The device call runs before the base bookkeeping, so a failed start leaves the base
        // state untouched.
        Run(() => Sdk().StartExecutionAsync());
        base.StartExecution(session);
    }

    internal override void StopExecution(AgentOSSession session)
    {
        // Stop tolerates a disconnected client and still updates base state, so shutdown paths
        // never throw "not connected".
        var sdk = _sdkClient;
        if (sdk is not null)
        {
            Run(() => sdk.StopExecutionAsync());
        }
        base.StopExecution(session);
    }

    public override void SetActiveDisplay(AgentOSSession session, int displayId)
    {
        EnsureSession(session);
        Run(() => Sdk().SetDisplayAsync(displayId));
        base.SetActiveDisplay(session, displayId);
    }

    public override byte[] CaptureScreen(AgentOSSession session, int displayId)
    {
        EnsureSession(session);
        // The displayId argument is not passed on; the screenshot comes from whichever display the
        // client currently targets.
        var img = Run(() => Sdk().ScreenshotAsync());
        // Counters only advance after the device call returns, so failed calls are not counted.
        CaptureScreenCalls++;
        return img.PngBytes;
    }

    public override void MouseMove(AgentOSSession session, int x, int y)
    {
        EnsureSession(session);
        Run(() => Sdk().MouseMoveAsync(x, y));
        MouseMoveCalls++;
    }

    public override void Click(AgentOSSession session, MouseButton button, int count = 1)
    {
        EnsureSession(session);
        Run(() => Sdk().ClickAsync(SdkInputMapping.MapButton(button), count));
        ClickCalls++;
    }

    public override void MouseDown(AgentOSSession session, MouseButton button)
    {
        EnsureSession(session);
        Run(() => Sdk().MouseDownAsync(SdkInputMapping.MapButton(button)));
        MouseDownCalls++;
    }

    public override void MouseUp(AgentOSSession session, MouseButton button)
    {
        EnsureSession(session);
        Run(() => Sdk().MouseUpAsync(SdkInputMapping.MapButton(button)));
        MouseUpCalls++;
    }

    public override void Type(AgentOSSession session, string text, int typingSpeed = 50)
    {
        EnsureSession(session);
        Run(() => Sdk().TypeAsync(text, typingSpeed));
        TypeCalls++;
    }

    public override void KeyboardTap(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        EnsureSession(session);
        Run(() => Sdk().KeyTapAsync(SdkInputMapping.MapKey(key), SdkInputMapping.MapModifiers(modifiers)));
        KeyboardTapCalls++;
    }

    public override void KeyboardPress(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        EnsureSession(session);
        Run(() => Sdk().KeyDownAsync(SdkInputMapping.MapKey(key), SdkInputMapping.MapModifiers(modifiers)));
        KeyboardPressCalls++;
    }

    public override void KeyboardRelease(AgentOSSession session, string key, IReadOnlyList<string>? modifiers = null)
    {
        EnsureSession(session);
        Run(() => Sdk().KeyUpAsync(SdkInputMapping.MapKey(key), SdkInputMapping.MapModifiers(modifiers)));
        KeyboardReleaseCalls++;
    }

    /// <summary>
    /// Startup decision for loopback: reuse a listener that's already there (attach, never
    /// spawn), else autostart — consulting <see cref="ControllerPathProvider"/> only in the spawn branch.
    /// </summary>
    internal async Task<(bool Autostart, string? ControllerPath)> DecideStartupAsync(
        string host, int port, CancellationToken ct)
    {
        if (!IsLoopback(host))
        {
            return (Autostart: false, ControllerPath: null);
        }
        // Any listener on the port means attach, never spawn, so a running instance is never
        // duplicated.
        if (await _portProbe(host, port, ct))
        {
            return (Autostart: false, ControllerPath: null);
        }
        // The path provider is only awaited in the spawn branch, so attaching never pays its cost.
        var path = ControllerPathProvider is null ? null : await ControllerPathProvider(ct);
        // Blank/whitespace path => let the SDK fall back to its default path.
        return (Autostart: true, ControllerPath: string.IsNullOrWhiteSpace(path) ? null : path.Trim());
    }

    private static Task<bool> DefaultProbeAsync(string host, int port, CancellationToken ct) =>
        ProbeAsync(host, port, AttachProbeTimeout, ct);

    private MultiComputerTargetAgentOs Sdk() =>
        _sdkClient ?? throw new InvalidOperationException("ControllerAgentOSClient is not connected. Call ConnectAsync first.");

    private static bool IsLoopback(string host)
    {
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Brackets are stripped so an IPv6 literal like "[::1]" parses and counts as loopback.
        return IPAddress.TryParse(host.TrimStart('[').TrimEnd(']'), out var address)
            && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Sync-over-async: the public input methods block the caller until the device call finishes.
    /// </summary>
    private T Run<T>(Func<Task<T>> work) => Translate(work).GetAwaiter().GetResult();

    private void Run(Func<Task> work) => Translate<bool>(async () =>
    {
        await work().ConfigureAwait(false);
        return true;
    }).GetAwaiter().GetResult();

    private async Task Translate(Func<Task> work) =>
        await Translate<bool>(async () =>
        {
            await work().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

    /// <summary>
    /// Filters are tried in order, so a failure that matches both busy and unreachable becomes
    /// DeviceBusyException. Exceptions matching none pass through unchanged.
    /// </summary>
    private async Task<T> Translate<T>(Func<Task<T>> work)
    {
        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (Exception ex) when (LooksLikeDeviceBusy(ex))
        {
            throw new DeviceBusyException(
                $"Device is busy — BridaVan AgentOS at {Endpoint} already has an active session, usually another " +
                $"(or a previous) BridaVan Desktop that didn't disconnect. Close or disconnect it there if it's " +
                $"still open; otherwise {RestartAgentOsHint()} and reconnect.", ex);
        }
        catch (Exception ex) when (LooksLikeUnreachable(ex))
        {
            throw new DeviceUnreachableException(
                $"Cannot reach BridaVan AgentOS at {Endpoint}. It isn't running, or the host/port is wrong. " +
                $"{StartAgentOsHint()} and try again.", ex);
        }
        catch (Exception ex) when (LooksLikeInvalidArgument(ex))
        {
            var details = ExtractGrpcDetails(ex);
            throw new DeviceArgumentException($"BridaVan AgentOS rejected an argument: {details}", ex);
        }
    }

    private static string RestartAgentOsHint()
    {
        if (OperatingSystem.IsWindows())
        {
            return "restart BridaVan AgentOS (in Services, restart \"BridavanCoreService\")";
        }
        return OperatingSystem.IsMacOS()
            ? "restart BridaVan AgentOS (quit any other BridaVan Desktop, or reboot)"
            : "restart BridaVan AgentOS";
    }

    private static string StartAgentOsHint()
    {
        if (OperatingSystem.IsWindows())
        {
            return "Start BridaVan AgentOS (the BridavanCoreService, or the AgentOS binary)";
        }
        return "Start BridaVan AgentOS";
    }

    private static async Task TryDisposeAsync(MultiComputerTargetAgentOs client)
    {
        try
        {
            // Disposal errors are logged and swallowed so the caller sees the original connect
            // exception.
            await client.DisposeAsync();
        }
        catch (Exception ex)
        {
            // Cleanup must never mask the original connect failure.
            Console.WriteLine($"[ControllerAgentOSClient] connect cleanup failed (continuing): {ex.Message}");
        }
    }

    private static bool LooksLikeDeviceBusy(Exception ex) =>
        AnyMessageContains(ex, "Another session is already running");

    /// <summary>
    /// A refused connection can surface as a plain socket message with no RpcException, hence the
    /// text check as well.
    /// </summary>
    private static bool LooksLikeUnreachable(Exception ex) =>
        FindRpcStatus(ex) == StatusCode.Unavailable || AnyMessageContains(ex, "Connection refused");

    private static bool LooksLikeInvalidArgument(Exception ex) =>
        FindRpcStatus(ex) == StatusCode.InvalidArgument;

    private static StatusCode? FindRpcStatus(Exception ex)
    {
        // Only the first RpcException in the inner-exception chain is consulted; deeper ones are
        // ignored.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is RpcException rpc)
            {
                return rpc.StatusCode;
            }
        }
        return null;
    }

    private static string ExtractGrpcDetails(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // Empty details are skipped so an outer status without text does not hide a more
            // specific inner one.
            if (current is RpcException rpc && rpc.Status.Detail?.Length > 0)
            {
                return rpc.Status.Detail;
            }
        }
        return "argument rejected by controller (no details available)";
    }

    private static bool AnyMessageContains(Exception ex, string needle)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // Matching is ordinal and case-sensitive, so the needle must match the server's
            // wording exactly.
            if (current.Message.Contains(needle, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}
