using System.Text.Json.Nodes;
using BridaVan;
using BridaVan.Drivers.AgentOS;
using BridaVan.Imaging;
using BridaVan.Tools.Web;

namespace BridaVan.Drivers.Web;

public sealed record WebBrowserDriverStatus(
    bool IsConnected, string Browser, string Url, string Title) : DriverStatus
{
    public override bool IsReady => IsConnected;
}

/// <summary>
/// A browser that is driven like any other device: you navigate to URLs, click,
/// type, press keys, and get a screenshot. The headless browsing session is a
/// locally launched Playwright browser.
/// </summary>
public sealed class WebBrowserDriver : Driver
{
    private readonly WebBrowserProfile _profile;
    private PlaywrightAgentOs? _agentOs;
    private string? _sessionId;
    private string? _url;
    private string? _title;
    private bool _destroyed;
    private Timer? _aliveTimer;

    public WebBrowserDriver(WebBrowserProfile profile)
    {
        _profile = profile;
        Name = profile.Name;
    }

    /// <summary>True once this driver instance has been destroyed. A fresh driver
    /// is needed after that.</summary>
    public bool IsDestroyed => _destroyed;

    /// <summary>The session id, or null while the browser is not connected.</summary>
    public string? SessionId => _sessionId;

    public IWebAgentOs? DeviceLayer => _agentOs;

    public override DriverStatus Status =>
        new WebBrowserDriverStatus(_sessionId != null, _profile.Browser, _url, _title);

    /// <summary>
    /// Targets are empty while disconnected, so no capabilities are offered.
    /// </summary>
    public override IReadOnlyList<Target> Targets => _sessionId == null
        ? []
        : [
            new Target
            {
                // An empty profile name falls back to "browser".
                Name = string.IsNullOrEmpty(Name) ? "browser" : Name,
                Locator = new ConnectionSurfaceLocator(new Resolution(1280, 800)),
                Capabilities = WebCapabilities.Build(this)
            }
        ];

    public override async Task InitAsync(CancellationToken ct = default)
    {
        // A destroyed driver never reconnects, and a connected one ignores repeat calls, so
        // calling this twice does not start a second browser.
        if (_sessionId != null || _destroyed) return;

        // MapBrowser runs before the try, so an unknown browser name reaches the caller as its own
        // WebBrowserException, not wrapped.
        var agentOs = new PlaywrightAgentOs(
            browser: MapBrowser(_profile.Browser),
            headless: _profile.Headless);
        try
        {
            await agentOs.ConnectAsync(ct: ct);
            if (!string.IsNullOrEmpty(_profile.StartUrl))
                await agentOs.GotoAsync(_profile.StartUrl, ct: ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await TryDisposeAsync(agentOs);
            throw new WebBrowserException(FriendlyBrowserError(ex), ex);
        }
        catch (OperationCanceledException)
        {
            await TryDisposeAsync(agentOs);
            throw;
        }
        if (_destroyed)
        {
            await TryDisposeAsync(agentOs);
            return;
        }

        // Fields are set only after connect and the start page both succeed, so a failed init
        // leaves the driver disconnected.
        _agentOs = agentOs;
        _sessionId = Guid.NewGuid().ToString();
        await RefreshPageInfoAsync();
        // Any earlier timer is disposed before being replaced, so only one liveness check runs.
        _aliveTimer?.Dispose();
        // First check after 3 seconds, then every 3 seconds.
        _aliveTimer = new Timer(CheckAlive, null,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        NotifyChanged();
    }

    public override async Task DestroyAsync(CancellationToken ct = default)
    {
        if (_destroyed) return;
        _destroyed = true;
        _aliveTimer?.Dispose();
        _aliveTimer = null;
        if (_agentOs is { } agentOs)
        {
            _agentOs = null;
            _sessionId = null;
            await TryDisposeAsync(agentOs);
        }

        _url = null;
        _title = null;
        NotifyChanged();
    }

    // The session can disappear underneath us, e.g. when the browser is closed.
    // A cheap page call fails once the browser is gone; then the session is
    // dropped and the browser disposed.
    private void CheckAlive(object? _)
    {
        // Read once so the rest of the check uses one instance even if another thread clears the
        // field meanwhile.
        var agentOs = _agentOs;
        if (agentOs == null || _destroyed) return;
        bool alive;
        try
        {
            // Blocks the timer thread; any exception counts as a dead session.
            agentOs.GetPageTitleAsync().GetAwaiter().GetResult();
            alive = true;
        }
        catch
        {
            alive = false;
        }

        if (alive) return;
        if (!ReferenceEquals(_agentOs, agentOs)) return;
        _aliveTimer?.Dispose();
        _aliveTimer = null;
        _agentOs = null;
        _sessionId = null;
        _url = null;
        _title = null;
        // Disposal is not awaited; TryDisposeAsync swallows its errors.
        _ = TryDisposeAsync(agentOs);
        NotifyChanged();
    }

    // Capability plumbing. The Capability contract is synchronous, so we block
    // on the async calls.
    internal byte[] Screenshot() => Run(a => a.ScreenshotAsync()).PngBytes;

    internal void MouseMove(int x, int y) => Run(a => a.MouseMoveAsync(x, y));

    /// <summary>
    /// A count of 0 or below becomes a single click, e.g. -2 gives 1.
    /// </summary>
    internal void Click(string button, int count) =>
        Run(a => a.ClickAsync(SdkInputMapping.MapButton(button), Math.Max(1, count)));

    internal void MouseDown(string button) => Run(a => a.MouseDownAsync(SdkInputMapping.MapButton(button)));

    internal void MouseUp(string button) => Run(a => a.MouseUpAsync(SdkInputMapping.MapButton(button)));

    /// <summary>
    /// A delay of 0 or below falls back to 50 ms per key.
    /// </summary>
    internal void TypeText(string text, int delayMs) =>
        Run(a => a.TypeAsync(text, delayMs > 0 ? delayMs : 50));

    internal void KeyboardTap(string key, IReadOnlyList<string> modifiers) =>
        Run(a => a.KeyTapAsync(SdkInputMapping.MapKey(key), SdkInputMapping.MapModifiers(modifiers)));

    /// <summary>Navigates to the URL and refreshes the page metadata.</summary>
    internal void Goto(string url)
    {
        Run(a => a.GotoAsync(url));
        // Page info failures are swallowed, so the old URL and title may remain after this.
        RefreshPageInfoAsync().GetAwaiter().GetResult();
        NotifyChanged();
    }

    private PlaywrightAgentOs AgentOs() =>
        _agentOs ?? throw new InvalidOperationException("Browser is not connected.");

    /// <summary>
    /// Every capability call throws InvalidOperationException while disconnected.
    /// </summary>
    private void Run(Func<PlaywrightAgentOs, Task> work) => work(AgentOs()).GetAwaiter().GetResult();

    private T Run<T>(Func<PlaywrightAgentOs, Task<T>> work) => work(AgentOs()).GetAwaiter().GetResult();

    private async Task RefreshPageInfoAsync()
    {
        // A failure here keeps the earlier URL and title.
        if (_agentOs is not { } agentOs) return;
        try
        {
            _url = await agentOs.GetPageUrlAsync();
            _title = await agentOs.GetPageTitleAsync();
        }
        catch
        {
            // The page may be mid-navigation or the session already gone.
        }
    }

    private static async Task TryDisposeAsync(PlaywrightAgentOs agentOs)
    {
        try
        {
            await agentOs.DisposeAsync();
        }
        catch
        {
            // Already disposed or gone — nothing to clean up.
        }
    }

    /// <summary>
    /// Case-insensitive; chrome and msedge both run on the Chromium engine.
    /// </summary>
    private static WebBrowserType MapBrowser(string browser) => browser.ToLowerInvariant() switch
    {
        "chrome" or "msedge" or "chromium" => WebBrowserType.Chromium,
        "firefox" => WebBrowserType.Firefox,
        "webkit" => WebBrowserType.Webkit,
        _ => throw new WebBrowserException(
            $"Unknown browser '{browser}' — use chromium, firefox or webkit.")
    };

    private string FriendlyBrowserError(Exception ex)
    {
        // A failed browser installation gets actionable guidance.
        if (ex is AgentOsException ao && ao.Message.Contains("Failed to install", StringComparison.Ordinal))
        {
            return
                $"Could not download the {_profile.Browser} browser (approx. 170 MB required). " +
                "Check your internet connection and press Connect to try again.\n\n" +
                $"Details: {ao.Message}";
        }

        return ex.Message;
    }
}

public sealed class WebBrowserException(string message, Exception? innerException = null)
    : Exception(message, innerException);
