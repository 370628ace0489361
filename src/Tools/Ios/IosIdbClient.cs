using BridaVan.Imaging;
using BridaVan.Interop.Idb;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Client for the iOS simulator through idb. The <c>idb_companion</c> serves the simulator and is
/// driven over gRPC.
/// </summary>
public class IosIdbClient : IAsyncDisposable
{
    /// <summary>
    /// Default port the companion listens on.
    /// </summary>
    public const int DefaultCompanionPort = 10882;

    /// <summary>
    /// Milliseconds per second, used to turn millisecond parameters into the seconds idb takes.
    /// </summary>
    private const double MillisecondsPerSecond = 1000;

    /// <summary>
    /// The bridge is disposed by this client in every case.
    /// </summary>
    private readonly IIdbBridge _bridge;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only when this client started the companion itself; it is disposed together with the
    /// client.
    /// </summary>
    private readonly IAsyncDisposable? _ownedCompanion;
    private bool _connected;
    /// <summary>
    /// Cached target info used for the pixel-to-point density; refreshed by GetTargetInfoAsync and
    /// cleared on disconnect.
    /// </summary>
    private IosTargetInfo? _target;

    /// <summary>
    /// <see cref="IosIdbClient"/> that connects to an already running `idb_companion --grpc-port`.
    /// </summary>
    /// <param name="host">Host the companion listens on, localhost when it runs on the same machine.</param>
    /// <param name="port">Port the companion listens on.</param>
    /// <param name="logger">Optional logger; when null, no logging is performed.</param>
    public IosIdbClient(string host, int port = DefaultCompanionPort, ILogger? logger = null)
        : this(new IdbCompanionBridge(host, port), logger)
    {
        // Endpoint is set here because the chained constructor only gets the bridge and cannot
        // know host and port.
        Endpoint = $"{host}:{port}";
    }

    /// <summary>
    /// The <c>host:port</c> endpoint the companion is reached at.
    /// </summary>
    public string Endpoint { get; private init; } = "";

    /// <summary>
    /// Initializes a new instance of the <see cref="IosIdbClient"/> class.
    /// </summary>
    internal IosIdbClient(IIdbBridge bridge, ILogger? logger = null, IAsyncDisposable? ownedCompanion = null)
    {
        _bridge = bridge;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _ownedCompanion = ownedCompanion;
    }

    /// <summary>
    /// Starts an idb companion serving the simulator with the given UDID and returns a client for it.
    /// <paramref name="port"/> defaults to a free port.
    /// </summary>
    public static async Task<IosIdbClient> StartLocalCompanionAsync(
        string udid,
        int? port = null,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("A simulator UDID is required.", nameof(udid));
        }

        // The chosen port is passed both to the companion process and to the bridge, so the two
        // meet on the same port.
        int companionPort = port ?? IdbCompanion.PickFreePort();
        IdbCompanionProcess companion =
            await IdbCompanion.StartAsync(udid, companionPort, cancellationToken).ConfigureAwait(false);
        // The client takes ownership of the started companion, so disposing it also stops that
        // process.
        return new IosIdbClient(new IdbCompanionBridge("localhost", companionPort), logger, companion)
        {
            Endpoint = $"localhost:{companionPort}"
        };
    }

    /// <summary>
    /// Connects to the companion and checks that it serves a booted simulator.
    /// </summary>
    /// <exception cref="AgentOSException">
    /// Thrown when the companion is already connected or the simulator is not booted.
    /// </exception>
    public virtual async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second connect throws instead of reconnecting; disconnect first to connect again.
        if (_connected)
        {
            throw new AgentOSException("The idb companion is already connected");
        }

        await _bridge.ConnectAsync(cancellationToken).ConfigureAwait(false);
        IosTargetInfo target = await _bridge.DescribeAsync(cancellationToken).ConfigureAwait(false);
        // The state check ignores case; any state other than booted fails the connect and leaves
        // the client disconnected.
        if (!string.Equals(target.State, "Booted", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentOSException(
                $"The simulator '{target.Name}' ({target.Udid}) is not booted (state: {target.State}). " +
                "Boot it on the Mac first: `xcrun simctl boot <udid>` or start it from Xcode/Simulator.app.");
        }

        // Target and connected flag are set only after the booted check passes, so a failed
        // connect leaves no cached target.
        _target = target;
        _connected = true;
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
            _logger, "Connected to idb companion for {Name} ({Udid})", target.Name, target.Udid);
    }

    /// <summary>
    /// Disconnects from the companion, idempotent. Does not stop the companion or the simulator.
    /// </summary>
    public virtual Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Only local state is reset; the bridge stays open and the companion keeps running, so
        // connect can be called again.
        _connected = false;
        _target = null;
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Disconnected from idb companion");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes a screenshot of the simulator screen.
    /// </summary>
    public virtual async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        // Only the PNG bytes are used; the other two returned values are discarded.
        EnsureConnected();
        (byte[] png, _) = await _bridge.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return ImageData.FromBytes(png);
    }

    /// <summary>
    /// Taps at the given screen point in pixels, converted to points by the screen density.
    /// </summary>
    public virtual async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        (double pointX, double pointY) = await ToPointsAsync(x, y, cancellationToken).ConfigureAwait(false);
        // Tap has no explicit EnsureConnected because ToPointsAsync checks it first.
        await _bridge.SendHidEventsAsync(IosHid.TapEvents(pointX, pointY), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Swipes from one screen point to another in pixels, converted to points by the screen density.
    /// </summary>
    /// <param name="durationInMs">Overall swipe duration in milliseconds.</param>
    public virtual async Task SwipeAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default)
    {
        (double startX, double startY) = await ToPointsAsync(x1, y1, cancellationToken).ConfigureAwait(false);
        (double endX, double endY) = await ToPointsAsync(x2, y2, cancellationToken).ConfigureAwait(false);
        // Milliseconds become seconds here; the 1000 ms default is a 1.0 second swipe.
        await _bridge.SendHidEventsAsync(
            IosHid.SwipeEvents(startX, startY, endX, endY, durationInSeconds: durationInMs / MillisecondsPerSecond),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Types the given text on the focused input as a press of each key.
    /// </summary>
    public virtual async Task TypeAsync(string text, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Events are built before anything is sent, so unsupported characters throw without
        // sending any input.
        IReadOnlyList<HIDEvent> events = IosHid.TextEvents(text);
        await _bridge.SendHidEventsAsync(events, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Presses a hardware button.
    /// </summary>
    public virtual async Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.SendHidEventsAsync(IosHid.ButtonEvents(button), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Presses a key by HID usage code.
    /// </summary>
    public virtual async Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.SendHidEventsAsync(IosHid.KeyEvents(keycode), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Presses a sequence of keys by HID usage codes in a single call and a single HID stream.
    /// </summary>
    public virtual async Task KeySequenceAsync(IReadOnlyList<ulong> keycodes, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Each keycode becomes a down and up pair, all joined into one list so they travel in one
        // send call; an empty list sends no key events.
        List<HIDEvent> events = keycodes.SelectMany(keycode => IosHid.KeyEvents(keycode)).ToList();
        await _bridge.SendHidEventsAsync(events, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The screen size as reported by the target info.
    /// </summary>
    public virtual async Task<(int Width, int Height)> GetScreenSizeAsync(CancellationToken cancellationToken = default)
    {
        IosTargetInfo target = await GetTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        return (target.ScreenWidth, target.ScreenHeight);
    }

    /// <summary>
    /// Refreshes the target info from idb describe.
    /// </summary>
    public virtual async Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        IosTargetInfo target = await _bridge.DescribeAsync(cancellationToken).ConfigureAwait(false);
        // Refreshing also replaces the cached target, so later point conversions use the new
        // density.
        _target = target;
        return target;
    }

    /// <summary>
    /// The accessibility description of the current screen.
    /// </summary>
    public virtual async Task<string> GetAccessibilityDescriptionAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _bridge.AccessibilityInfoAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a URL in the simulator.
    /// </summary>
    public virtual async Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.OpenUrlAsync(url, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the simulator GPS location.
    /// </summary>
    public virtual async Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.SetLocationAsync(latitude, longitude, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Launches an app by its bundle id.
    /// </summary>
    public virtual async Task LaunchAppAsync(
        string bundleId,
        IReadOnlyList<string>? args = null,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.LaunchAppAsync(bundleId, args, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Terminates an app by its bundle id.
    /// </summary>
    public virtual async Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.TerminateAppAsync(bundleId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the installed apps.
    /// </summary>
    public virtual async Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _bridge.ListAppsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs an app from the given local path.
    /// </summary>
    public virtual async Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.InstallAppAsync(localPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uninstalls an app by its bundle id.
    /// </summary>
    public virtual async Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.UninstallAppAsync(bundleId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies a local file to the given remote path.
    /// </summary>
    public virtual async Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.PushAsync(localPath, remotePath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies a remote file to the given local path.
    /// </summary>
    public virtual async Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.PullAsync(remotePath, localPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Brings the simulator to the foreground.
    /// </summary>
    public virtual async Task FocusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _bridge.FocusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disconnect runs before the bridge is disposed, and the owned companion is stopped last,
    /// after the bridge is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connected)
        {
            await DisconnectAsync().ConfigureAwait(false);
        }

        _bridge.Dispose();

        if (_ownedCompanion is not null)
        {
            await _ownedCompanion.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<(double X, double Y)> ToPointsAsync(int x, int y, CancellationToken cancellationToken)
    {
        EnsureConnected();
        // The cached target is used when present; only a missing cache costs a describe call.
        IosTargetInfo target = _target ?? await GetTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        // A zero or negative density falls back to 1, so pixels pass through as points and
        // division by zero cannot happen; with density 3, pixel (300, 600) becomes point (100,
        // 200).
        double density = target.Density > 0 ? target.Density : 1;
        return (x / density, y / density);
    }

    /// <summary>
    /// Every operation that talks to the simulator calls this first, so it fails before contacting
    /// the bridge.
    /// </summary>
    private void EnsureConnected()
    {
        if (!_connected)
        {
            throw new AgentOSException("No idb companion is connected, did you call the connect method?");
        }
    }
}
