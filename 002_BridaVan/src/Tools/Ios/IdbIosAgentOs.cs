using BridaVan.Imaging;
using BridaVan.Interop.Idb;
using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Tools.Computer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.Ios;

/// <summary>
/// <see cref="IIosAgentOs"/> implementation directly over an idb companion
/// <c>gRPC</c> endpoint — screenshots are the companion's <c>PNG</c> bytes, and
/// tap/swipe coordinates are converted from pixels to <b>points</b> before they are sent.
/// </summary>
public sealed class IdbIosAgentOs : IIosAgentOs, IAsyncDisposable
{
    /// <summary>
    /// Tag under which every message from this class reaches the reporter, so report entries can be
    /// grouped by source.
    /// </summary>
    private const string ReporterRoleName = "IosAgentOS";
    public const int DefaultCompanionPort = 10882;

    private readonly IIdbBridge _bridge;
    private readonly IReporter _reporter;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only when this instance started the companion itself; null when connecting to one that
    /// was already running, which is then left alone on dispose.
    /// </summary>
    private readonly IAsyncDisposable? _ownedCompanion;
    private bool _connected;
    /// <summary>
    /// Cached device description; refreshed by GetTargetInfoAsync and read by ToPointsAsync for the
    /// pixel-to-point density.
    /// </summary>
    private IosTargetInfo? _target;

    /// <summary>
    /// Connects to an already-running idb companion at <paramref name="host"/>:<paramref name="port"/>.
    /// </summary>
    /// <param name="host">The companion's gRPC host (e.g. <c>localhost</c>).</param>
    /// <param name="port">The companion's gRPC port (default 10882).</param>
    /// <param name="reporter">Optional reporter — defaults to <see cref="NullReporter" />.</param>
    /// <param name="logger">Optional logger — defaults to <see cref="NullLogger" />.</param>
    public IdbIosAgentOs(
        string host,
        int port = DefaultCompanionPort,
        IReporter? reporter = null,
        ILogger? logger = null)
        : this(new IdbCompanionBridge(host, port), reporter, logger)
    {
        // Set after the chained constructor runs, since the bridge-injecting constructor has no
        // host or port to build it from.
        Endpoint = $"{host}:{port}";
    }

    /// <summary>
    /// The <c>host:port</c> of the idb companion.
    /// </summary>
    public string Endpoint { get; private init; } = "";

    /// <summary>Internal constructor — injects the bridge (used by <see cref="StartLocalCompanionAsync"/>).</summary>
    internal IdbIosAgentOs(
        IIdbBridge bridge,
        IReporter? reporter = null,
        ILogger? logger = null,
        IAsyncDisposable? ownedCompanion = null)
    {
        // No null checks here: every caller in this file passes a newly constructed bridge.
        _bridge = bridge;
        _reporter = reporter ?? NullReporter.Instance;
        _logger = logger ?? NullLogger.Instance;
        _ownedCompanion = ownedCompanion;
    }

    /// <summary>
    /// Starts an idb companion for the simulator identified by <paramref name="udid"/> on
    /// <paramref name="port"/> (or a free port) and returns an instance bound to it — the
    /// companion is owned by the returned instance and disposed with it.
    /// </summary>
    public static async Task<IdbIosAgentOs> StartLocalCompanionAsync(
        string udid,
        int? port = null,
        IReporter? reporter = null,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("A simulator UDID is required.", nameof(udid));
        }

        // An explicit port takes precedence; otherwise a free port is picked before launch, so the
        // endpoint below is known before the companion starts.
        var companionPort = port ?? IdbCompanion.PickFreePort();
        var companion = await IdbCompanion.StartAsync(udid, companionPort, cancellationToken)
            .ConfigureAwait(false);

        // The companion is handed over as the owned disposable, so disposing the returned instance
        // also stops the companion.
        return new IdbIosAgentOs(
            new IdbCompanionBridge("localhost", companionPort),
            reporter, logger, companion) { Endpoint = $"localhost:{companionPort}" };
    }

    // ==================== IosAgentOS methods ====================

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second connect is rejected rather than ignored, so a caller cannot mistake a stale
        // connection for a fresh one.
        if (_connected)
        {
            throw new AgentOsException("The idb companion is already connected");
        }

        await _bridge.ConnectAsync(cancellationToken).ConfigureAwait(false);

        // The description is read right after connecting because input only works on a booted
        // simulator; any other state fails here rather than on the first tap.
        var target = await _bridge.DescribeAsync(cancellationToken).ConfigureAwait(false);
        // The state comparison ignores case, so "booted" and "BOOTED" are both accepted.
        if (!string.Equals(target.State, "Booted", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentOsException(
                $"The simulator '{target.Name}' ({target.Udid}) is not booted (state: {target.State}). " +
                "Boot it on the Mac first: `xcrun simctl boot <udid>` or start it from Xcode/Simulator.app.");
        }

        // The flag is set only after the boot check passes; if it throws, the instance stays
        // disconnected and later calls fail in EnsureConnected.
        _target = target;
        _connected = true;
        _logger.LogInformation("Connected to idb companion for {Name} ({Udid})", target.Name, target.Udid);
        _reporter.AddMessage(ReporterRoleName, $"Connected to iOS simulator {target.Name} ({target.Udid})");
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Only local state is cleared; the bridge stays open and is released in DisposeAsync, so
        // connecting again after this is allowed.
        _connected = false;
        _target = null;
        _logger.LogInformation("Disconnected from idb companion");
        _reporter.AddMessage(ReporterRoleName, "Disconnected from iOS simulator");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The second tuple element from the bridge is not needed; the image size comes from the
        // PNG bytes themselves.
        var (png, _) = await _bridge.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        var image = ImageData.FromBytes(png);
        // The image is attached only when the reporter asks for images, so text-only reporters do
        // not hold screenshot data.
        _reporter.AddMessage(ReporterRoleName, "screenshot()", _reporter.WantsImages ? image : null);
        return image;
    }

    /// <inheritdoc />
    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // Conversion comes first: it checks the connection, so an unconnected call throws before
        // anything is reported or sent.
        var (pointX, pointY) = await ToPointsAsync(x, y, cancellationToken).ConfigureAwait(false);
        // The report receives the original pixel coordinates so its marker lines up with the pixel
        // screenshot, not with the point values sent to the device.
        await ReportWithScreenshotAsync($"tap({x}, {y})", (x, y), cancellationToken).ConfigureAwait(false);
        await _bridge.SendHidEventsAsync(IosHid.TapEvents(pointX, pointY), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default)
    {
        var (startX, startY) = await ToPointsAsync(x1, y1, cancellationToken).ConfigureAwait(false);
        var (endX, endY) = await ToPointsAsync(x2, y2, cancellationToken).ConfigureAwait(false);
        // Only the start point is marked on the report screenshot.
        await ReportWithScreenshotAsync($"swipe({x1}, {y1}, {x2}, {y2}, duration={durationInMs}ms)", (x1, y1), cancellationToken).ConfigureAwait(false);
        await _bridge.SendHidEventsAsync(
            IosHid.SwipeEvents(startX, startY, endX, endY, durationInMs / 1000.0),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task TypeAsync(string text, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Events are built before the report and send, so a failure while building them happens
        // before anything is logged.
        var events = IosHid.TextEvents(text);
        _reporter.AddMessage(ReporterRoleName, "type(\"" + text + "\")");
        await _bridge.SendHidEventsAsync(events, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, $"button_tap({button})");
        await _bridge.SendHidEventsAsync(IosHid.ButtonEvents(button), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, $"key_tap({keycode})");
        await _bridge.SendHidEventsAsync(IosHid.KeyEvents(keycode), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task KeySequenceAsync(IReadOnlyList<ulong> keycodes, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "key_sequence([" + string.Join(", ", keycodes) + "])");

        // the events of each key, then the next key's — all sent in one call.
        var events = keycodes.SelectMany(keycode => IosHid.KeyEvents(keycode)).ToList();
        await _bridge.SendHidEventsAsync(events, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<(int Width, int Height)> GetScreenSizeAsync(CancellationToken cancellationToken = default)
    {
        // Always asks the device for a fresh description instead of reading _target, so the size
        // follows any change since connecting.
        var target = await GetTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        return (target.ScreenWidth, target.ScreenHeight);
    }

    /// <inheritdoc />
    public async Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        var target = await _bridge.DescribeAsync(cancellationToken).ConfigureAwait(false);
        // Replaces the cache used by ToPointsAsync, so later taps use the newest density.
        _target = target;
        return target;
    }

    /// <inheritdoc />
    public async Task<string> GetAccessibilityDescriptionAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "accessibility_description()");
        return await _bridge.AccessibilityInfoAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "open_url(\"" + url + "\")");
        await _bridge.OpenUrlAsync(url, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, $"set_location({latitude}, {longitude})");
        await _bridge.SetLocationAsync(latitude, longitude, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "launch_app(\"" + bundleId + "\")");
        await _bridge.LaunchAppAsync(bundleId, args, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "terminate_app(\"" + bundleId + "\")");
        await _bridge.TerminateAppAsync(bundleId, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _bridge.ListAppsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "install_app(\"" + localPath + "\")");
        await _bridge.InstallAppAsync(localPath, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "uninstall_app(\"" + bundleId + "\")");
        await _bridge.UninstallAppAsync(bundleId, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, $"push(\"{localPath}\" -> \"{remotePath}\")");
        await _bridge.PushAsync(localPath, remotePath, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, $"pull(\"{remotePath}\" -> \"{localPath}\")");
        await _bridge.PullAsync(remotePath, localPath, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task FocusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        _reporter.AddMessage(ReporterRoleName, "focus()");
        await _bridge.FocusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Disconnect runs only when connected, so disposing an instance that never connected skips
        // the disconnect report message.
        if (_connected)
        {
            await DisconnectAsync().ConfigureAwait(false);
        }

        // The bridge is released before the owned companion is stopped.
        _bridge.Dispose();
        if (_ownedCompanion is not null)
        {
            await _ownedCompanion.DisposeAsync().ConfigureAwait(false);
        }
    }

    // ==================== helpers ====================

    /// <summary>idb works in points (screen-space); tap/swipe accept absolute pixels — converted here.</summary>
    private async Task<(double X, double Y)> ToPointsAsync(int x, int y, CancellationToken cancellationToken)
    {
        EnsureConnected();
        // Falls back to a fresh describe call only when nothing is cached yet.
        var target = _target ?? await GetTargetInfoAsync(cancellationToken).ConfigureAwait(false);
        // A density of zero or less would produce infinite or negative points, so 1 is used
        // instead. For example, pixel (300, 600) at density 3 becomes point (100, 200).
        var density = target.Density > 0 ? target.Density : 1;
        return (x / density, y / density);
    }

    private void EnsureConnected()
    {
        if (!_connected)
        {
            throw new AgentOsException("No idb companion is connected, did you call the connect method?");
        }
    }

    /// <summary>
    /// Reports an action message; when the reporter wants images, a fresh screenshot is
    /// attached, marked at the action's <paramref name="point"/> when there is one.
    /// </summary>
    private async Task ReportWithScreenshotAsync(string message, (int X, int Y)? point, CancellationToken cancellationToken)
    {
        // Without images the message is reported on its own and no extra screenshot request is
        // made.
        if (!_reporter.WantsImages)
        {
            _reporter.AddMessage(ReporterRoleName, message);
            return;
        }

        var (png, _) = await _bridge.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        var annotated = ImageData.FromBytes(png);
        // Null means there is no point to mark, so the plain screenshot is attached.
        if (point is { } actionPoint)
        {
            annotated = ImageAnnotator.Annotate(annotated, action: actionPoint);
        }

        _reporter.AddMessage(ReporterRoleName, message, annotated);
    }
}
