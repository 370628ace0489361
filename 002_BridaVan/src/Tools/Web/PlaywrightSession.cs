using Microsoft.Playwright;

namespace BridaVan.Tools.Web;

/// <summary>
/// Playwright-backed <see cref="IPlaywrightSession"/> implementation.
/// </summary>
internal sealed class PlaywrightSession : IPlaywrightSession
{
    private readonly IPlaywright _playwright;
    private readonly IBrowser _browser;
    private readonly IBrowserContext _context;
    private readonly bool _autoFollowNewTab;
    private readonly Lock _gate = new();
    private readonly List<IPage> _pages = [];
    private readonly PlaywrightPage _page;

    // Event handlers for download / fileChooser / dialog. Once registered they
    // apply to every page — including tabs a click opens later.
    private Action<IPlaywrightDownload>? _downloadHandler;
    private Action<IPlaywrightFileChooser>? _fileChooserHandler;
    private Action<IPlaywrightDialog>? _dialogHandler;

    private IPage _activePage;

    private PlaywrightSession(IPlaywright playwright, IBrowser browser, IBrowserContext context, IPage page, bool autoFollowNewTab)
    {
        _playwright = playwright;
        _browser = browser;
        _context = context;
        _autoFollowNewTab = autoFollowNewTab;
        _activePage = page;

        _pages.Add(page);
        page.Close += OnPageClosed;
        // The context-level Page event covers tabs opened later; the first page is added by hand
        // because it already exists before this subscription.
        _context.Page += OnNewPage;

        _page = new PlaywrightPage(this);
    }

    public IPlaywrightPage Page => _page;

    public static async Task<IPlaywrightSession> CreateAsync(
        WebBrowserType browserType,
        bool headless,
        int slowMo,
        WebViewportSize? viewportSize,
        bool autoFollowNewTab)
    {
        IPlaywright playwright = await Microsoft.Playwright.Playwright.CreateAsync().ConfigureAwait(false);

        IBrowserType engine = browserType switch
        {
            WebBrowserType.Firefox => playwright.Firefox,
            WebBrowserType.Webkit => playwright.Webkit,
            _ => playwright.Chromium,
        };

        IBrowser browser = await engine.LaunchAsync(
            new BrowserTypeLaunchOptions { Headless = headless, SlowMo = slowMo }).ConfigureAwait(false);

        IBrowserContext context = await browser.NewContextAsync(
            new BrowserNewContextOptions
            {
                ViewportSize = viewportSize is not null
                    ? new ViewportSize { Width = viewportSize.Width, Height = viewportSize.Height }
                    : ViewportSize.NoViewport,
            }).ConfigureAwait(false);

        IPage page = await context.NewPageAsync().ConfigureAwait(false);

        return new PlaywrightSession(playwright, browser, context, page, autoFollowNewTab);
    }

    public async ValueTask DisposeAsync()
    {
        // Detach the long-lived context handler before closing the context.
        _context.Page -= OnNewPage;

        // The context is closed before the browser, and Playwright is disposed last because both
        // close calls need its connection.
        await _context.CloseAsync().ConfigureAwait(false);
        await _browser.CloseAsync().ConfigureAwait(false);
        _playwright.Dispose();
    }

    // ─── Page tracking ──────────────────────────────────────────────────────

    /// <summary>The current target page — re-bound as buttons open or close tabs.</summary>
    private IPage ActivePage
    {
        get { lock (_gate) return _activePage; }
    }

    private void OnNewPage(object? sender, IPage page)
    {
        // Playwright raises this from its own event dispatch, so tracking and the active switch
        // happen under _gate to stay consistent with readers of ActivePage.
        lock (_gate)
        {
            Track(page);
            if (_autoFollowNewTab)
            {
                _activePage = page;
            }
        }
    }

    private void OnPageClosed(object? sender, IPage page)
    {
        lock (_gate)
        {
            _pages.Remove(page);
            // When the last tracked page closes, _activePage keeps pointing at the closed page and
            // later actions on it fail.
            if (ReferenceEquals(_activePage, page) && _pages.Count > 0)
            {
                // Step back to the most recent surviving tab.
                _activePage = _pages[^1];
            }
        }
    }

    private void Track(IPage page)
    {
        // OnNewPage and SyncActivePage can both see the same page, so the check keeps a page from
        // being listed twice or getting duplicate Close and handler subscriptions.
        if (_pages.Contains(page)) return;
        _pages.Add(page);
        page.Close += OnPageClosed;

        // Cover a page that opened after a handler was already registered.
        if (_downloadHandler is { } download) AttachDownload(page, download);
        if (_fileChooserHandler is { } fileChooser) AttachFileChooser(page, fileChooser);
        if (_dialogHandler is { } dialog) AttachDialog(page, dialog);
    }

    // ─── Event handlers ─────────────────────────────────────────────────────

    private void RegisterDownloadHandler(Action<IPlaywrightDownload> handler)
    {
        // Holding _gate while attaching means a page tracked concurrently either sees the new
        // handler in Track or is already in _pages for the loop, never neither.
        lock (_gate)
        {
            // Handlers are stored before attaching so Track can attach them to pages that open
            // later. Registering again adds a second subscription to each existing page, so both
            // old and new handlers fire.
            _downloadHandler = handler;
            foreach (var page in _pages) AttachDownload(page, handler);
        }
    }

    private static void AttachDownload(IPage page, Action<IPlaywrightDownload> handler)
    {
        page.Download += (_, download) => handler(new PlaywrightDownload(download));
    }

    private void RegisterFileChooserHandler(Action<IPlaywrightFileChooser> handler)
    {
        lock (_gate)
        {
            _fileChooserHandler = handler;
            foreach (var page in _pages) AttachFileChooser(page, handler);
        }
    }

    private static void AttachFileChooser(IPage page, Action<IPlaywrightFileChooser> handler)
    {
        page.FileChooser += (_, chooser) => handler(new PlaywrightFileChooser(chooser));
    }

    private void RegisterDialogHandler(Action<IPlaywrightDialog> handler)
    {
        lock (_gate)
        {
            _dialogHandler = handler;
            foreach (var page in _pages) AttachDialog(page, handler);
        }
    }

    private static void AttachDialog(IPage page, Action<IPlaywrightDialog> handler)
    {
        page.Dialog += (_, dialog) => handler(new PlaywrightDialog(dialog));
    }

    // ─── Event pumping and capture ──────────────────────────────────────────

    /// <summary>A zero-timeout wait drains <i>the active page's</i> queued Playwright events.</summary>
    private async Task PumpActiveAsync()
    {
        try
        {
            // A zero wait returns at once but yields to Playwright's dispatcher, which lets
            // pending Page, Close, Download, FileChooser and Dialog events run.
            await ActivePage.WaitForTimeoutAsync(0).ConfigureAwait(false);
        }
        catch
        {
            // Pumping is best-effort — never fail an action over it.
        }
    }

    /// <summary>
    /// Captures the <i>active</i> page. A same-tab click runs on the active page;
    /// a target=_blank click creates a page the session activates when
    /// auto-follow is on, so the captured page — and the screenshot — match
    /// where the mouse event was sent.
    /// </summary>
    private async Task<byte[]> ScreenshotActiveAsync()
    {
        // The page is read once so the pump targets a single page even if a handler switches
        // _activePage meanwhile.
        var active = ActivePage;
        // Drain queued events first so a newly opened tab is tracked.
        try
        {
            await active.WaitForTimeoutAsync(0).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort — never fail an action over a pump.
        }

        // The pump above may have run OnNewPage or OnPageClosed, so the active page is read again
        // instead of reusing the one captured before the pump.
        var page = SyncActivePage();

        // Bring the active page to the front before capture.
        try
        {
            await page.BringToFrontAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort — never fail an action over a failed activation.
        }

        return await page.ScreenshotAsync(new PageScreenshotOptions
        {
            // CSS pixels, so a screenshot point maps straight to a mouse event.
            Scale = ScreenshotScale.Css,
        }).ConfigureAwait(false);
    }

    /// <summary>Tracks pages the context holds but the session missed, drops closed pages, then re-syncs the active page.</summary>
    private IPage SyncActivePage()
    {
        lock (_gate)
        {
            // The context can hold pages whose Page event has not reached OnNewPage yet; tracking
            // them here keeps the screenshot on the tab a click just opened.
            foreach (var page in _context.Pages)
            {
                if (!_pages.Contains(page))
                {
                    Track(page);
                    if (_autoFollowNewTab)
                    {
                        _activePage = page;
                    }
                }
            }

            // Closed pages are dropped here as well as in OnPageClosed, because a Close event may
            // not have been delivered yet when the context is polled.
            _pages.RemoveAll(p => p.IsClosed);
            if (_activePage.IsClosed && _pages.Count > 0)
            {
                _activePage = _pages[^1];
            }

            return _activePage;
        }
    }

    // ─── IPlaywrightPage implementation ─────────────────────────────────────

    /// <summary>
    /// Operates on the session's <i>active</i> page: when a click opens a tab,
    /// the session moves this binding and every following action uses
    /// the new page; closing it falls back to the most recent surviving tab.
    /// </summary>
    private sealed class PlaywrightPage : IPlaywrightPage
    {
        private readonly PlaywrightSession _session;
        private const int MaxReadElements = 100;
        private const float ReadTimeoutMs = 10000;

        public PlaywrightPage(PlaywrightSession session) => _session = session;

        private IPage Active => _session.ActivePage;

        public (int Width, int Height)? ViewportSize
        {
            get
            {
                var size = Active.ViewportSize;
                // Null when the context was made with NoViewport.
                return size is null ? null : (size.Width, size.Height);
            }
        }

        public string Url => Active.Url;

        /// <summary>
        /// This closes whichever tab is active right now, and OnPageClosed then moves the binding
        /// to the last surviving tab.
        /// </summary>
        public Task CloseAsync() => Active.CloseAsync();

        // ─── Capture ────────────────────────────────────────────────────────

        public Task<byte[]> ScreenshotAsync() => _session.ScreenshotActiveAsync();

        // ─── Pointer ────────────────────────────────────────────────────────

        public Task MouseMoveAsync(float x, float y) => Active.Mouse.MoveAsync(x, y);

        public Task MouseDownAsync(string button) => Active.Mouse.DownAsync(new MouseDownOptions { Button = ParseButton(button) });

        public Task MouseUpAsync(string button) => Active.Mouse.UpAsync(new MouseUpOptions { Button = ParseButton(button) });

        public Task MouseWheelAsync(float deltaX, float deltaY) => Active.Mouse.WheelAsync(deltaX, deltaY);

        // ─── Keyboard ───────────────────────────────────────────────────────

        public Task KeyboardTypeAsync(string text, float delayMs) => Active.Keyboard.TypeAsync(text, new KeyboardTypeOptions { Delay = delayMs });

        public Task KeyboardDownAsync(string key) => Active.Keyboard.DownAsync(key);

        public Task KeyboardUpAsync(string key) => Active.Keyboard.UpAsync(key);

        public Task KeyboardPressAsync(string key) => Active.Keyboard.PressAsync(key);

        // ─── Navigation ─────────────────────────────────────────────────────

        public Task GotoAsync(string url) => Active.GotoAsync(url);

        public Task GoBackAsync() => Active.GoBackAsync();

        public Task GoForwardAsync() => Active.GoForwardAsync();

        public Task<string> TitleAsync() => Active.TitleAsync();

        // ─── Event capture ──────────────────────────────────────────────────

        public void OnDownload(Action<IPlaywrightDownload> handler) => _session.RegisterDownloadHandler(handler);

        public void OnFileChooser(Action<IPlaywrightFileChooser> handler) => _session.RegisterFileChooserHandler(handler);

        public void OnDialog(Action<IPlaywrightDialog> handler) => _session.RegisterDialogHandler(handler);

        public Task PumpEventsAsync() => _session.PumpActiveAsync();

        // ─── Read ───────────────────────────────────────────────────────────

        public async Task<IReadOnlyList<string>> ReadAsync(WebPageContent content, WebElementScope? scope)
        {
            var page = Active;
            if (scope is null && content == WebPageContent.Html)
            {
                return [await page.ContentAsync().ConfigureAwait(false)];
            }

            // With no scope, the read covers the whole body. Html with no scope takes the branch
            // above and returns the full document, including head.
            ILocator root = scope is null ? page.Locator("body") : Resolve(page, scope);
            var elements = await root.AllAsync().ConfigureAwait(false);

            // Only the first MaxReadElements matches are read. For 250 matches this gives 100
            // strings, and each string can take up to ReadTimeoutMs (10 s).
            var reads = new List<string>(Math.Min(elements.Count, MaxReadElements));
            foreach (var element in elements.Take(MaxReadElements))
            {
                reads.Add(content switch
                {
                    WebPageContent.Structure => await element.AriaSnapshotAsync(new LocatorAriaSnapshotOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
                    WebPageContent.Text => await element.InnerTextAsync(new LocatorInnerTextOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
                    _ => await element.InnerHTMLAsync(new LocatorInnerHTMLOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
                });
            }

            return reads;
        }

        private static ILocator Resolve(IPage page, WebElementScope scope)
        {
            if (string.IsNullOrWhiteSpace(scope.Role))
            {
                // With no role, Selector alone must find the element. A null or blank selector
                // here is handed to Playwright unchanged.
                return page.Locator(scope.Selector);
            }

            // The match is case-insensitive against AriaRole member names after trimming, so
            // "Heading" and " button " are accepted. Numeric strings also parse as enum values.
            if (!Enum.TryParse<AriaRole>(scope.Role.Trim(), ignoreCase: true, out var role))
            {
                throw new AgentOsException(
                    $"'{scope.Role}' is not an ARIA role. Use a role as the page structure shows it, e.g. table, textbox, heading, button, link.");
            }

            // A blank name is sent as null so role matching is not filtered to an empty accessible
            // name.
            var options = new LocatorGetByRoleOptions { Name = string.IsNullOrWhiteSpace(scope.Name) ? null : scope.Name };
            return string.IsNullOrWhiteSpace(scope.Selector)
                ? page.Locator(":root").GetByRole(role, options)
                : page.Locator(scope.Selector).GetByRole(role, options);
        }

        /// <summary>
        /// Any value other than "middle" or "right", including null or different case, becomes the
        /// left button.
        /// </summary>
        private static MouseButton ParseButton(string button) => button switch
        {
            "middle" => MouseButton.Middle,
            "right" => MouseButton.Right,
            _ => MouseButton.Left,
        };
    }

    // ─── Playwright object wrappers ─────────────────────────────────────────

    private sealed class PlaywrightDownload : IPlaywrightDownload
    {
        private readonly IDownload _download;

        public PlaywrightDownload(IDownload download) => _download = download;

        public string SuggestedFilename => _download.SuggestedFilename;

        public Task SaveAsAsync(string path) => _download.SaveAsAsync(path);
    }

    private sealed class PlaywrightFileChooser : IPlaywrightFileChooser
    {
        private readonly IFileChooser _fileChooser;

        public PlaywrightFileChooser(IFileChooser fileChooser) => _fileChooser = fileChooser;

        public bool IsMultiple => _fileChooser.IsMultiple;

        /// <summary>
        /// Returns null when the input has no accept attribute.
        /// </summary>
        public Task<string?> GetAcceptAsync() => _fileChooser.Element.GetAttributeAsync("accept");

        public Task SetFilesAsync(IReadOnlyList<string> paths) => _fileChooser.SetFilesAsync(paths);
    }

    private sealed class PlaywrightDialog : IPlaywrightDialog
    {
        private readonly IDialog _dialog;

        public PlaywrightDialog(IDialog dialog) => _dialog = dialog;

        public string Type => _dialog.Type;

        public string Message => _dialog.Message;

        public string DefaultValue => _dialog.DefaultValue;

        /// <summary>
        /// The prompt text only matters for prompt dialogs. A null value accepts without supplying
        /// text.
        /// </summary>
        public Task AcceptAsync(string? promptText) => _dialog.AcceptAsync(promptText);

        public Task DismissAsync() => _dialog.DismissAsync();
    }
}
