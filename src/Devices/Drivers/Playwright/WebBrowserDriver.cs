using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Surface;
using BridaVan.Tools.Web;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     The controlled web browser: a local Playwright browser the flow drives, declared through
///     <see cref="WebClientSpec" /> (browser kind, headless, window size, download directory).
///     Like remote devices, the browser exists only through the Device Center — a minted
///     instruction names it, the declaration is its config — so the same flow drives a local or a
///     remote browser. The controller holds the session: connected after <see cref="InitAsync" />
///     and until <see cref="DestroyAsync" />, with the liveness tickle that surfaces a closed
///     window. It exposes <see cref="Target" /> for the client-level navigation, downloads and
///     dialog actions.
/// </summary>
public sealed class WebBrowserDriver : Driver
{
    /// <summary>
    ///     The subfolder name for a declaration's downloads.
    /// </summary>
    public const string DownloadsFolderName = "downloads";

    /// <summary>The class of the browser target on the graph.</summary>
    public const string TargetClass = "browser";

    private readonly WebClientSpec _spec;
    private WebPlaywrightClient? _client;
    private string? _sessionId;
    private WebTarget? _target;
    private string? _url;
    private string? _title;
    private bool _destroyed;
    private System.Threading.Timer? _aliveTimer;

    public WebBrowserDriver(WebClientSpec spec, string name)
    {
        // The base's Changed covers session liveness, page info and window state.
        Changed += () => _target?.NotifyChanged();
        // The Changed subscription above reads _target lazily, so a change raised before the
        // target exists is simply dropped.
        _spec = spec;
        Name = name;
    }

    /// <remarks>
    ///     A dead session was casualty (the liveness loop may have disposed it); a browser this
    ///     controller deliberately closed was destroyed.
    /// </remarks>
    public override bool IsDestroyed => _destroyed;

    /// <summary>Where this driver's downloads land (absolute path; may be empty before it starts).</summary>
    private string EffectiveDownloadDirectory => _spec.DownloadDirectory;

    /// <summary>The controller's identity for the open session; a new one per open. Tests read it.</summary>
    public string? SessionId => _sessionId;

    /// <summary>Connected while the session is open; url and title while known.</summary>
    public override IDriverStatus Status =>
        new WebBrowserDriverStatus(_sessionId is not null, _spec.Browser, _url, _title);

    /// <summary>
    /// No target is listed while no session is open, although the Target property can still create
    /// one.
    /// </summary>
    public override IReadOnlyList<ITarget> Targets => _sessionId is null ? [] : [Target];

    /// <summary>The browser on the graph; born when first read.</summary>
    internal WebTarget Target
    {
        get
        {
            // Created once and reused across sessions; its state, name and device lambdas read the
            // driver's fields on each call, so a reconnect needs no new target.
            if (_target is null)
            {
                var screen = new ScreenTarget<WebPlaywrightClient, WebScreen>(
                    TargetClass,
                    () => NameOr(TargetClass),
                    () => ScreenTargets.StateOf(_destroyed, _sessionId is not null),
                    () => _client,
                    (device, vision) => new WebScreen(
                        device,
                        vision.Coordinates,
                        vision.ImageScaler
                    ),
                    screen => screen.Projection,
                    WebCapabilities.Default()
                );
                // Text shown when an action is attempted while no client is open; it tells the
                // user how to recover.
                screen.Unreachable = () =>
                    $"The connection to the browser '{Name}' could not be established: it is not open. " +
                    "Connect the device in the Device Center, then start the run again.";
                _target = new WebTarget(screen, PageChangedAsync);
            }

            return _target;
        }
    }

    /// <inheritdoc />
    public override async Task InitAsync(CancellationToken cancellationToken = default)
    {
        // Idempotent: a second init while connected does nothing, and a destroyed driver never
        // reopens.
        if (_sessionId is not null || _destroyed)
        {
            return;
        }

        var client = new WebPlaywrightClient(
            MapBrowser(_spec.Browser),
            _spec.Headless,
            downloadDir: EffectiveDownloadDirectory,
            windowSize: _spec.WindowSize
        );
        try
        {
            await client.ConnectAsync(cancellationToken);
            if (!string.IsNullOrEmpty(_spec.StartUrl))
            {
                await client.GotoAsync(_spec.StartUrl!, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            await TryDisposeAsync(client);
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await TryDisposeAsync(client);
            // Other failures are wrapped so they are reported as declaration faults, with a
            // friendlier message where one is known.
            throw new WebBrowserException(FriendlyBrowserError(ex), ex);
        }

        // Destroy may have run while the connect was awaited; the new client is then discarded
        // instead of reviving a destroyed driver.
        if (_destroyed)
        {
            await TryDisposeAsync(client);

            return;
        }

        _client = client;
        _sessionId = Guid.NewGuid().ToString();
        // Page info is read before the first notification so listeners see the start url and title
        // at once.
        await RefreshPageInfoAsync();
        // Drops any timer left over from an earlier session so two liveness loops never run
        // together.
        if (_aliveTimer is not null)
        {
            await _aliveTimer.DisposeAsync();
        }

        // Polls liveness every 3 seconds, first tick 3 seconds after connect.
        _aliveTimer = new System.Threading.Timer(
            async _ => await CheckAliveAsync(),
            null,
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(3)
        );
        NotifyChanged();
    }

    /// <inheritdoc />
    public override async Task DestroyAsync(CancellationToken cancellationToken = default)
    {
        if (_destroyed)
        {
            return;
        }

        // Set before any await so a concurrent init or liveness tick sees the driver as destroyed
        // and backs off.
        _destroyed = true;
        if (_aliveTimer is not null)
        {
            await _aliveTimer.DisposeAsync();
        }

        _aliveTimer = null;
        var client = _client;
        if (client is not null)
        {
            // Fields are cleared before the dispose await so nothing picks up a client that is
            // being closed.
            _client = null;
            _sessionId = null;
            await TryDisposeAsync(client);
        }

        _url = null;
        _title = null;
        NotifyChanged();
    }

    /// <summary>
    ///     Detects deaths that happen outside an action — the window closed or the browser hit
    ///     its limits: a cheap client-level read per tick; when the browser is unreachable the
    ///     controller disposes the session and reports the target gone.
    /// </summary>
    private async Task CheckAliveAsync()
    {
        var client = _client;
        // Also guards ticks that were already queued when the timer was disposed.
        if (client is null || _destroyed)
        {
            return;
        }

        try
        {
            // Any cheap call works as a probe; a tolerated failure means the browser is gone.
            await client.GetPageTitleAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The session is cleared but _destroyed stays false, so this reads as a lost
            // connection, not a deliberate close, and InitAsync may open it again.
            if (!ReferenceEquals(_client, client))
            {
                return;
            }

            _aliveTimer?.Dispose();
            _aliveTimer = null;
            _client = null;
            _sessionId = null;
            _url = null;
            _title = null;
            await TryDisposeAsync(client);
            NotifyChanged();
        }
    }

    private async Task RefreshPageInfoAsync()
    {
        var client = _client;
        if (client is null)
        {
            return;
        }

        try
        {
            // Best-effort: a failure keeps the previous values rather than clearing them; the url
            // can update even when the title read then fails.
            _url = await client.GetPageUrlAsync();
            _title = await client.GetPageTitleAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }
    }

    private static async Task TryDisposeAsync(WebPlaywrightClient client)
    {
        try
        {
            // Dispose errors the boundary tolerates are swallowed so cleanup never hides the error
            // that led to it.
            await client.DisposeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }
    }

    /// <summary>
    /// Case-insensitive: "Chrome", "msedge" and "chromium" all map to Chromium; any other name
    /// throws, which InitAsync reports before a client exists.
    /// </summary>
    private static WebBrowserType MapBrowser(string browser) => browser.ToLowerInvariant() switch
    {
        "chrome" or "msedge" or "chromium" => WebBrowserType.Chromium,
        "firefox" => WebBrowserType.Firefox,
        "webkit" => WebBrowserType.Webkit,
        _ => throw new WebBrowserException(
            $"Unknown browser '{browser}' — use chromium, firefox or webkit."
        ),
    };

    /// <summary>
    ///     Common first-run causes get the actionable text; the rest passes through (the
    ///     inner FDR detail already tells which glibc a server needs).
    /// </summary>
    private string FriendlyBrowserError(Exception ex)
    {
        var engine = _spec.Browser;
        // Only a failed browser install gets the rewritten text; every other error keeps its own
        // message.
        if (ex is AgentOSException && ex.Message.Contains("Failed to install", StringComparison.Ordinal))
        {
            return
                $"Could not download the {engine} browser (approx. 170 MB required). " +
                "Check that this computer can reach cdn.playwright.dev. Behind a proxy, set it in " +
                "Settings → Network. Then press Connect to try again.\n\nDetails: " + ex.Message;
        }

        return ex.Message;
    }

    internal async Task PageChangedAsync()
    {
        await RefreshPageInfoAsync();
        NotifyChanged();
    }
}
