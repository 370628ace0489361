using System.Diagnostics;
using BridaVan.Imaging;
using BridaVan.Reporting;
using BridaVan.Tools.Computer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.Web;

/// <summary>
/// <see cref="IWebAgentOs"/> implementation driving a Playwright browser: it owns a launched
/// browser <em>and</em> its page. Besides mouse, keyboard and screenshots it offers page
/// observation (<c>ReadPageAsync</c>), download capture, and answers to file choosers and
/// dialogs. Mouse and keyboard act on the open page; screenshots are captured at the page's
/// viewport size, so coordinates map 1:1. Operations that need a real device (mouse position,
/// displays, shell commands, system information) are not supported.
/// </summary>
public sealed class PlaywrightAgentOs : IWebAgentOs
{
    // Top-level log role used for every report line of this agent OS.
    private const string ReporterRoleName = "PlaywrightAgentOS";

    // The page shown right after the browser session starts.
    private const string InitialUrl = "data:text/html,<html><body><h1>Starting...</h1></body></html>";

    // How long a download's "started" event has to get ahead of the action that triggered it.
    // Playwright reports <c>download</c> before the click promise resolves, so by the time a
    // flush runs the event has almost always been delivered; this margin also covers environments
    // where it is slower. It only runs when downloads are captured at all.
    private const int DownloadEventGraceMs = 100;

    private readonly IReporter _reporter;
    private readonly ILogger _logger;
    private readonly WebBrowserType _browserType;
    private readonly bool _installBrowser;
    private readonly bool _installDependencies;
    private readonly string? _downloadDir;
    private readonly Func<CancellationToken, Task<IPlaywrightSession>> _sessionFactory;
    private readonly Func<string[], int> _installRunner;
    private readonly Lock _downloadLock = new();
    private readonly List<IPlaywrightDownload> _pendingDownloads = [];
    private readonly List<string> _downloadedFiles = [];
    private readonly List<string> _downloadErrors = [];
    private readonly Lock _fileChooserLock = new();
    private readonly Lock _dialogLock = new();
    private readonly List<Task> _blockedCalls = [];
    private IPlaywrightSession? _session;
    private IPlaywrightFileChooser? _openFileChooser;
    private TaskCompletionSource _fileChooserOpened = NewSignal();

    // Set when an input call returned, i.e. a chooser may open right after this stamp: a file
    // chooser that opens shortly after the call still counts as a choice that happened before the
    // next call. Cleared by whoever reads the chooser state. <see cref="FileChooserEventGrace"/>
    // bounds how long such a late chooser is waited for.
    private long? _lastInputEndedAt;

    // An open alert/confirm/prompt/beforeunload dialog: while one blocks the page, <see cref="Page"/>
    // calls await the Playwright call racing the dialog's event, so answering it through
    // AnswerDialogAsync releases each blocked call with its real result.
    private IPlaywrightDialog? _openDialog;

    // Last taken screenshot: what the screen still shows while a dialog blocks the page and no
    // new screenshot can be taken.
    private ImageData? _lastScreenshot;
    private TaskCompletionSource _dialogOpened = NewSignal();

    private static readonly TimeSpan FileChooserEventGrace = TimeSpan.FromMilliseconds(150);

    // How long page calls blocked by a dialog get to finish after the dialog is answered.
    private static readonly TimeSpan BlockedCallDrain = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Initializes a new instance. <paramref name="reporter"/> defaults to <see cref="NullReporter.Instance"/>,
    /// matching the null-reporter default established for the other AgentOS constructors.
    /// </summary>
    public PlaywrightAgentOs(
        IReporter? reporter = null,
        WebBrowserType browserType = WebBrowserType.Chromium,
        bool headless = false,
        WebViewportSize? viewportSize = null,
        int slowMo = 0,
        bool installBrowser = true,
        bool installDependencies = false,
        string? downloadDir = null,
        ILogger? logger = null,
        bool autoFollowNewTab = true)
        : this(
              ct => PlaywrightSession.CreateAsync(browserType, headless, slowMo, viewportSize, autoFollowNewTab),
              reporter,
              browserType,
              installBrowser,
              installDependencies,
              downloadDir: downloadDir,
              logger: logger)
    {
    }

    /// <summary>
    /// Internal constructor seam for tests: substitutes the browser session factory (and the
    /// <c>playwright</c> install runner) so no real browser is launched and no network is hit.
    /// </summary>
    internal PlaywrightAgentOs(
        Func<CancellationToken, Task<IPlaywrightSession>> sessionFactory,
        IReporter? reporter = null,
        WebBrowserType browserType = WebBrowserType.Chromium,
        bool installBrowser = true,
        bool installDependencies = false,
        Func<string[], int>? installRunner = null,
        string? downloadDir = null,
        ILogger? logger = null)
    {
        _sessionFactory = sessionFactory;
        _reporter = reporter ?? NullReporter.Instance;
        _logger = logger ?? NullLogger.Instance;
        _browserType = browserType;
        _installBrowser = installBrowser;
        _installDependencies = installDependencies;
        // By default the install commands run in-process through Playwright's own CLI entry point.
        _installRunner = installRunner ?? Microsoft.Playwright.Program.Main;
        _downloadDir = downloadDir;
    }

    /// <summary>Page of the active session. Throws when <see cref="ConnectAsync"/> has not run.</summary>
    private IPlaywrightPage Page => _session?.Page ?? throw new AgentOsException("No active page. Call connect() first.");

    /// <summary>
    /// Installs <c>playwright install-deps</c> (when requested) and the configured browser
    /// binaries (when requested), then launches a browser and opens the agent page. Idempotent.
    /// </summary>
    /// <exception cref="AgentOsException">A <c>playwright</c> install command exits non-zero.</exception>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Returning early on an existing session is what makes connecting idempotent; installs run
        // only on the first connect.
        if (_session is not null)
        {
            return;
        }

        if (_installDependencies)
        {
            await InstallAsync(["install-deps"], "Failed to install system dependencies", cancellationToken)
                .ConfigureAwait(false);
        }
        if (_installBrowser)
        {
            await InstallAsync(
                    ["install", BrowserTypeName(_browserType)],
                    $"Failed to install {BrowserTypeName(_browserType)} browser",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        _logger.LogInformation("Starting {BrowserType} browser session", _browserType);
        _session = await _sessionFactory(cancellationToken).ConfigureAwait(false);

        // The handlers are attached before the first navigation so that no download, chooser or
        // dialog the page raises is missed.
        _session.Page.OnDownload(RegisterDownload);
        _session.Page.OnFileChooser(RegisterFileChooser);
        _session.Page.OnDialog(RegisterDialog);

        await _session.Page.GotoAsync(InitialUrl).ConfigureAwait(false);
        _reporter.AddMessage(ReporterRoleName, $"Connected to playwright browser", null);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (_session is not null)
        {
            // An open dialog blocks the shutdown, so it is dismissed before the session is
            // taken down, which also drains the calls it blocked.
            if (OpenDialog is not null)
            {
                await DismissOpenDialogQuietlyAsync().ConfigureAwait(false);
            }
            // Wait out triggered-but-not-yet-delivered downloads and capture them, then close
            // the session.
            await DeliverAndFlushDownloadsAsync(cancellationToken).ConfigureAwait(false);
            await _session.DisposeAsync().ConfigureAwait(false);
            // Clearing the session makes a later ConnectAsync start a new session and a repeated
            // DisconnectAsync skip the teardown.
            _session = null;
            _logger.LogInformation("Closed browser session");
        }

        _reporter.AddMessage(ReporterRoleName, $"Disconnected from playwright os", null);
        // Save failures are thrown only after the session is closed and the disconnect has been
        // reported, so a failed download never leaves the browser running.
        ThrowDownloadErrors();
    }

    /// <summary>Best-effort browser shutdown for <c>await using</c> scopes.</summary>
    public async ValueTask DisposeAsync()
        => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        ImageData screenshot = await CaptureScreenshotAsync().ConfigureAwait(false);

        // A page visit is a safe point for any download Playwright has already triggered — done
        // before reporting the screenshot.
        await FlushDownloadsAsync().ConfigureAwait(false);
        _reporter.AddMessage(ReporterRoleName, "screenshot()", screenshot);
        return screenshot;
    }

    /// <summary>
    /// Captures the page screenshot, unless a dialog blocks the page: a blocked screenshot would
    /// wait for the dialog to close, so the last screenshot stands in until the dialog is answered.
    /// </summary>
    /// <exception cref="AgentOsException">A dialog blocks the page before any screenshot of it.</exception>
    private async Task<ImageData> CaptureScreenshotAsync()
    {
        if (OpenDialog is null)
        {
            // The screenshot is started before the race so that, if a dialog opens while it is
            // pending, the task is registered as blocked and drained after the answer instead of
            // leaving the caller stuck.
            Task<byte[]> capture = Page.ScreenshotAsync();
            if (await RaceDialogAsync(capture).ConfigureAwait(false))
            {
                // Every fresh capture replaces the cached screenshot, which is what a later
                // blocked capture returns.
                return _lastScreenshot = ImageData.FromBytes(await capture.ConfigureAwait(false));
            }
        }
        // With a dialog open either before the call or during the race, the cached image stands
        // in; only when no screenshot was ever taken is there nothing to show, and the call
        // throws.
        return _lastScreenshot
            ?? throw new AgentOsException(
                   $"A {DialogTypeName(OpenDialog?.Type)} dialog blocks the page before a first screenshot was taken. Answer it first.");
    }

    /// <summary>
    /// Reports <paramref name="message"/> with a screenshot, marking the action point when one is
    /// given. Skips the screenshot entirely without a reporter that wants images.
    /// </summary>
    private async Task ReportWithScreenshotAsync(string message, (int X, int Y)? point = null)
    {
        // Without images no screenshot is captured, which also avoids the throw
        // CaptureScreenshotAsync raises under a dialog before any first screenshot.
        if (!_reporter.WantsImages)
        {
            _reporter.AddMessage(ReporterRoleName, message, null);
            return;
        }

        ImageData screenshot = await CaptureScreenshotAsync().ConfigureAwait(false);
        _reporter.AddMessage(
            ReporterRoleName,
            message,
            point is { } at ? ImageAnnotator.Annotate(screenshot, [at]) : screenshot);
    }

    public async Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        await ReportWithScreenshotAsync($"mouse_move(x={x}, y={y})", (x, y)).ConfigureAwait(false);
        await GuardAsync(Page.MouseMoveAsync(x, y)).ConfigureAwait(false);
    }

    public async Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        await ReportWithScreenshotAsync($"click(button={ButtonName(button)}, count={count})").ConfigureAwait(false);
        // press + release as two methods, reporting once — and stopping once a dialog opens: a
        // click that fired an alert must not fire a second one after the page is free again.
        for (int index = 0; index < count && OpenDialog is null; index++)
        {
            await MouseDownAsync(button, cancellationToken).ConfigureAwait(false);
            await MouseUpAsync(button, cancellationToken).ConfigureAwait(false);
        }
        await ReportWithScreenshotAsync($"After click(button={ButtonName(button)}, count={count})").ConfigureAwait(false);
    }

    public async Task MouseDownAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        _reporter.AddMessage(ReporterRoleName, $"mouse_down(button={ButtonName(button)})", null);
        await GuardAsync(Page.MouseDownAsync(ButtonName(button))).ConfigureAwait(false);
    }

    public async Task MouseUpAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
    {
        // Unlike MouseDownAsync, there is no dialog check here: a release must still reach the
        // page after a press, which keeps the button from staying pressed.
        await GuardAsync(Page.MouseUpAsync(ButtonName(button))).ConfigureAwait(false);
        // The stamp is set only after the release, the point where a click has finished and the
        // browser may open a file chooser.
        MarkInputEnded();
        _reporter.AddMessage(ReporterRoleName, $"mouse_up(button={ButtonName(button)})", null);
    }

    public async Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        await ReportWithScreenshotAsync($"mouse_scroll(dx={dx}, dy={dy})").ConfigureAwait(false);
        // Playwright's mouse.wheel takes (deltaX, deltaY), mapped 1:1.
        await GuardAsync(Page.MouseWheelAsync(dx, dy)).ConfigureAwait(false);
        await ReportWithScreenshotAsync($"After mouse_scroll(dx={dx}, dy={dy})").ConfigureAwait(false);
    }

    public async Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        await ReportWithScreenshotAsync($"Typing text: '{text}'").ConfigureAwait(false);
        // typingSpeed is characters per second; for example, 50 gives 1000 / 50 = 20 ms between
        // characters, and zero or less types with no delay.
        float characterDelayMs = typingSpeed > 0 ? 1000f / typingSpeed : 0f;
        await GuardAsync(Page.KeyboardTypeAsync(text, characterDelayMs)).ConfigureAwait(false);
        await ReportWithScreenshotAsync($"After typing text: '{text}'").ConfigureAwait(false);
    }

    public async Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        IPlaywrightPage page = Page;
        await ReportWithScreenshotAsync($"keyboard_pressed(key={key}, modifier_keys={modifiers})").ConfigureAwait(false);
        foreach (string modifier in PlaywrightKeyConverter.ConvertModifiers(modifiers))
        {
            await GuardAsync(page.KeyboardDownAsync(modifier)).ConfigureAwait(false);
        }
        await GuardAsync(page.KeyboardDownAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);
        // A chooser opened by the press belongs to the press, not to whatever release comes later.
        MarkInputEnded();
    }

    public async Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
    {
        // Release has no dialog check for the same reason as MouseUpAsync: held keys and modifiers
        // must still be let go.
        IPlaywrightPage page = Page;
        // The key is released before its modifiers, the reverse of KeyDownAsync.
        await GuardAsync(page.KeyboardUpAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);
        foreach (string modifier in PlaywrightKeyConverter.ConvertModifiers(modifiers))
        {
            await GuardAsync(page.KeyboardUpAsync(modifier)).ConfigureAwait(false);
        }
        MarkInputEnded();
        await ReportWithScreenshotAsync($"keyboard_release(key={key}, modifier_keys={modifiers})").ConfigureAwait(false);
    }

    public async Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
    {
        IPlaywrightPage page = Page;
        ThrowIfDialogOpen();
        await ReportWithScreenshotAsync($"keyboard_tap(key={key}, modifier_keys={modifiers}, count={count})").ConfigureAwait(false);
        IReadOnlyList<string> modifierKeys = PlaywrightKeyConverter.ConvertModifiers(modifiers);
        // Stops once a dialog opens (e.g. the confirm() a keyboard-fired button triggers):
        // further key_presses must not fire the button's action again after the answer.
        for (int index = 0; index < count && OpenDialog is null; index++)
        {
            foreach (string modifier in modifierKeys)
            {
                await GuardAsync(page.KeyboardDownAsync(modifier)).ConfigureAwait(false);
            }
            await GuardAsync(page.KeyboardPressAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);
            foreach (string modifier in modifierKeys)
            {
                await GuardAsync(page.KeyboardUpAsync(modifier)).ConfigureAwait(false);
            }
        }
        MarkInputEnded();
        await ReportWithScreenshotAsync($"After keyboard_tap(key={key}, modifier_keys={modifiers}, count={count})").ConfigureAwait(false);
    }

    public Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
    {
        // The page viewport size is the screenshot size, so coordinates map 1:1.
        (int width, int height) = Page.ViewportSize
            ?? throw new AgentOsException("No viewport size.");
        return Task.FromResult(new DisplayInfo(1, "Display", width, height));
    }

    public async Task GotoAsync(string url, CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        IPlaywrightPage page = Page;
        _reporter.AddMessage(ReporterRoleName, $"goto(url='{url}')", null);
        await GuardAsync(page.GotoAsync(url)).ConfigureAwait(false);
        // After navigation any recorded chooser belongs to the old page, so it is forgotten
        // unconditionally.
        ForgetFileChooser();
        await ReportWithScreenshotAsync($"After goto(url='{url}')").ConfigureAwait(false);
    }

    public async Task BackAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        IPlaywrightPage page = Page;
        _reporter.AddMessage(ReporterRoleName, $"back()", null);
        await GuardAsync(page.GoBackAsync()).ConfigureAwait(false);
        ForgetFileChooser();
        await ReportWithScreenshotAsync($"After back()").ConfigureAwait(false);
    }

    public async Task ForwardAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDialogOpen();
        IPlaywrightPage page = Page;
        _reporter.AddMessage(ReporterRoleName, $"forward()", null);
        await GuardAsync(page.GoForwardAsync()).ConfigureAwait(false);
        ForgetFileChooser();
        await ReportWithScreenshotAsync($"After forward()").ConfigureAwait(false);
    }

    public async Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default)
    {
        string title = await Page.TitleAsync().ConfigureAwait(false);
        _reporter.AddMessage(ReporterRoleName, $"get_page_title() -> '{title}'", null);
        return title;
    }

    public Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default)
    {
        string url = Page.Url;
        _reporter.AddMessage(ReporterRoleName, $"get_page_url() -> '{url}'", null);
        return Task.FromResult(url);
    }

    // --- Observation: read_page from the live DOM, and downloads/file choosers via Playwright.

    public async Task<IReadOnlyList<string>> ReadPageAsync(
        WebPageContent content,
        WebElementScope? scope = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the read starts; the read itself takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDialogOpen();
        IReadOnlyList<string> parts;
        try
        {
            parts = await Page.ReadAsync(content, scope).ConfigureAwait(false);
        }
        catch (Microsoft.Playwright.PlaywrightException ex)
        {
            // Playwright read failures are rethrown as AgentOsException so callers see the same
            // exception type as for other page errors.
            throw new AgentOsException($"The page could not be read: {ex.Message}", ex);
        }
        _reporter.AddMessage(
            ReporterRoleName,
            $"read_page({content.ToString().ToLowerInvariant()}{DescribeScope(scope)}) -> {parts.Count} part(s), {parts.Sum(read => read.Length)} characters",
            null);
        return parts;
    }

    /// <summary>Describes a scope for a report line (empty when there is none).</summary>
    private static string DescribeScope(WebElementScope? scope)
    {
        if (scope is null)
        {
            return "";
        }
        string role = string.IsNullOrEmpty(scope.Role) ? "" : $", role={scope.Role}";
        string name = string.IsNullOrEmpty(scope.Name) ? "" : $", name='{scope.Name}'";
        string selector = string.IsNullOrEmpty(scope.Selector) ? "" : $", selector='{scope.Selector}'";
        return $"{role}{name}{selector}";
    }

    public string? DownloadDirectory => _downloadDir;

    /// <summary>
    /// A copy is returned so callers never see the list change while a flush adds to it.
    /// </summary>
    public IReadOnlyList<string> DownloadedFiles => [.. _downloadedFiles];

    public async Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(CancellationToken cancellationToken = default)
    {
        await DeliverAndFlushDownloadsAsync(cancellationToken).ConfigureAwait(false);
        // A save that failed fails HERE — after the flush above harvested every triggered
        // download — as a DownloadException.
        ThrowDownloadErrors();
        return DownloadedFiles;
    }

    private void RegisterDownload(IPlaywrightDownload download)
    {
        // With no download directory, downloads are neither queued nor reported, and every
        // download-related method returns at once.
        if (_downloadDir is null)
        {
            return; // not capturing downloads
        }
        lock (_downloadLock)
        {
            _pendingDownloads.Add(download);
        }
        _reporter.AddMessage(ReporterRoleName, $"Download started: '{Path.GetFileName(download.SuggestedFilename)}'", null);
    }

    /// <summary>
    /// Gives Playwright a moment to deliver the <c>download</c> events of downloads an action in
    /// progress triggered, then harvests whatever has arrived.
    /// </summary>
    private async Task DeliverAndFlushDownloadsAsync(CancellationToken cancellationToken)
    {
        if (_downloadDir is null)
        {
            return;
        }
        if (_session is not null)
        {
            // The delay applies only with a live session; after disconnect no new events can
            // arrive, so the flush runs at once.
            await Task.Delay(DownloadEventGraceMs, cancellationToken).ConfigureAwait(false);
        }
        await FlushDownloadsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Saves every download that has arrived. Downloads still in flight stay pending for the next
    /// page touch. No-op when capture is off.
    /// </summary>
    private async Task FlushDownloadsAsync()
    {
        if (_downloadDir is null)
        {
            return;
        }
        IPlaywrightDownload[] pending;
        lock (_downloadLock)
        {
            // The pending list is copied and cleared under the lock so a download registered
            // during the saves below waits for the next flush instead of being saved twice.
            pending = [.. _pendingDownloads];
            _pendingDownloads.Clear();
        }

        foreach (IPlaywrightDownload download in pending)
        {
            await SaveDownloadAsync(download).ConfigureAwait(false);
        }
    }

    private async Task SaveDownloadAsync(IPlaywrightDownload download)
    {
        // GetFileName strips any directory part from the page-suggested name, so the file is
        // written directly into the download directory.
        string suggestedName = Path.GetFileName(download.SuggestedFilename);
        // The unique path is chosen before the directory exists; if the directory is missing,
        // Path.Exists is false and the plain name is used.
        string target = ToUniquePath(Path.Combine(_downloadDir!, suggestedName));
        try
        {
            Directory.CreateDirectory(_downloadDir!);
            await download.SaveAsAsync(target).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed save may leave a partially written target file; it is deleted so
            // DownloadedFiles and the directory hold only completed files.
            if (File.Exists(target))
            {
                File.Delete(target); // a partial write is not an artifact
            }
            // Reported rather than thrown here: SaveDownloadAsync runs on every page touch, and a
            // save failure must not fail that touch or strand the other pending downloads' saves.
            // WaitUntilDownloadsCompleteAsync throws the accumulated errors instead.
            string message = $"Failed to save download '{suggestedName}': {ex.Message}";
            _logger.LogWarning(ex, "Failed to save download {SuggestedName}", suggestedName);
            lock (_downloadErrors)
            {
                _downloadErrors.Add(message);
            }
            _reporter.AddMessage(ReporterRoleName, message, null);
            return;
        }
        lock (_downloadedFiles)
        {
            _downloadedFiles.Add(target);
        }
        _reporter.AddMessage(ReporterRoleName, $"Downloaded file saved to {target}", null);
    }

    /// <summary>Throws the accumulated save failures, clearing them.</summary>
    private void ThrowDownloadErrors()
    {
        string? failures;
        lock (_downloadErrors)
        {
            if (_downloadErrors.Count == 0)
            {
                return;
            }
            failures = string.Join("\n", _downloadErrors);
            _downloadErrors.Clear();
        }
        throw new DownloadException($"Failed to complete downloads:\n{failures}");
    }

    /// <summary>
    /// <paramref name="path"/> itself when nothing exists there, otherwise the same path with a
    /// running <c> (1)</c>, <c> (2)</c> ... counter before the extension — never overwriting an
    /// earlier artifact.
    /// </summary>
    internal static string ToUniquePath(string path)
    {
        // Path.Exists counts directories too, so a folder with the suggested name is never
        // overwritten either.
        if (!Path.Exists(path))
        {
            return path;
        }
        string? directory = Path.GetDirectoryName(path);
        string stem = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // The loop ends at the first free name; for example, with "report.pdf" and "report
        // (1).pdf" present it returns "report (2).pdf".
        for (int counter = 1; ; counter++)
        {
            string candidate = Path.Combine(directory ?? string.Empty, $"{stem} ({counter}){extension}");
            if (!Path.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    public async Task<WebFileChooser?> GetOpenFileChooserAsync(CancellationToken cancellationToken = default)
    {
        if (_session is null)
        {
            return null;
        }
        IPlaywrightFileChooser? chooser = await AwaitInFlightFileChooserAsync(cancellationToken)
            .ConfigureAwait(false);
        if (chooser is null)
        {
            return null;
        }
        // GetAcceptAsync reads the input's attribute — but the chooser may have lost its input
        // (e.g. the page re-rendered the form). An unreadable chooser is a dead one — forget it
        // and report none.
        string accept;
        try
        {
            // A blank accept attribute becomes null below, meaning the chooser puts no restriction
            // on file types.
            accept = await chooser.GetAcceptAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Dropping a file chooser whose input is gone");
            ForgetFileChooser(chooser);
            return null;
        }
        return new WebFileChooser(chooser.IsMultiple, string.IsNullOrWhiteSpace(accept) ? null : accept);
    }

    public async Task SetFileChooserFilesAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // A choice still in flight is given the short wait before reporting that none is open.
        IPlaywrightFileChooser chooser = (_session is null
                ? null
                : await AwaitInFlightFileChooserAsync(cancellationToken).ConfigureAwait(false))
            ?? throw new AgentOsException(
                "No file chooser is open. Click the page's upload button or file field first; the chooser it opens is answered with these files.");
        // Paths are made absolute before the existence check, so relative paths resolve against
        // the process's current directory.
        string[] fullPaths = paths.Select(Path.GetFullPath).ToArray();
        string[] missing = fullPaths.Where(path => !File.Exists(path)).ToArray();
        if (missing.Length > 0)
        {
            throw new AgentOsException($"File(s) not found: {string.Join(", ", missing)}. Pass the full path of an existing file.");
        }
        // A single-file input replaces its selection rather than adding to it.
        if (fullPaths.Length > 1 && !chooser.IsMultiple)
        {
            throw new AgentOsException($"The file chooser takes a single file, but {fullPaths.Length} were given. Pass one path.");
        }
        try
        {
            await chooser.SetFilesAsync(fullPaths).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Answered one way already (another thread) or the page went away: the chooser is
            // spent either way.
            ForgetFileChooser(chooser);
            throw new AgentOsException($"The page did not accept the files: {ex.Message}", ex);
        }
        // A chooser is answered once; it is forgotten so a later query reports none until the page
        // opens another.
        ForgetFileChooser(chooser);
        _reporter.AddMessage(
            ReporterRoleName,
            fullPaths.Length == 0
                ? "File chooser dismissed without a selection"
                : $"File chooser answered with: {string.Join(", ", fullPaths)}",
            null);
    }

    /// <summary>
    /// Returns the open chooser, if any. Without a dialog open, pending page events are pumped
    /// first so a chooser already opened is delivered. When nothing is open yet but an input call
    /// ended recently, waits up to <see cref="FileChooserEventGrace"/> after that call for a
    /// chooser to arrive.
    /// </summary>
    private async Task<IPlaywrightFileChooser?> AwaitInFlightFileChooserAsync(CancellationToken cancellationToken)
    {
        // No pump with a dialog open: the pump would not return until the dialog is answered.
        if (OpenDialog is null)
        {
            // The pump lets events Playwright has received but not yet dispatched reach
            // RegisterFileChooser before the field is read.
            await GuardAsync(Page.PumpEventsAsync()).ConfigureAwait(false);
        }
        Task changed;
        long? lastInputEndedAt;
        lock (_fileChooserLock)
        {
            if (_openFileChooser is { } open)
            {
                // A chooser that is already open makes any pending input stamp moot, so the stamp
                // is cleared as well.
                _lastInputEndedAt = null;
                return open;
            }
            // The signal is taken under the same lock as the empty check, so a chooser registered
            // right after the check still completes this exact task.
            changed = _fileChooserOpened.Task;
            lastInputEndedAt = _lastInputEndedAt;
            // The stamp is consumed on read, so each input call gives at most one grace wait; a
            // later query without new input returns at once.
            _lastInputEndedAt = null;
        }
        if (lastInputEndedAt is { } lastInput)
        {
            // The chooser behind the input that just ended may still arrive. The grace counts
            // from the end of that input: once it has passed, nothing more is waited for.
            TimeSpan remaining = FileChooserEventGrace - Stopwatch.GetElapsedTime(lastInput);
            if (remaining > TimeSpan.Zero)
            {
                // The wait ends on whichever comes first, a chooser signal or the rest of the
                // grace; the chooser field is re-read under the lock afterwards, so the winner of
                // WhenAny does not matter.
                await Task.WhenAny(changed, Task.Delay(remaining, cancellationToken)).ConfigureAwait(false);
                // Task.Delay with a canceled token completes as canceled inside WhenAny without
                // throwing, so cancellation is surfaced explicitly here.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        lock (_fileChooserLock)
        {
            return _openFileChooser;
        }
    }

    /// <summary>
    /// Records that a mouse/keyboard input call just returned: a chooser the browser opens only
    /// after the call may already be in flight and must still be answerable.
    /// </summary>
    private void MarkInputEnded()
    {
        lock (_fileChooserLock)
        {
            _lastInputEndedAt = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>A fresh, not-yet-signaled change signal.</summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void RegisterFileChooser(IPlaywrightFileChooser chooser)
    {
        lock (_fileChooserLock)
        {
            _openFileChooser = chooser;
            // TrySetResult is used because the signal stays completed until the chooser is
            // forgotten; a second chooser before that just replaces the field without throwing.
            _fileChooserOpened.TrySetResult();
        }
        _reporter.AddMessage(ReporterRoleName, $"File chooser opened (multiple={(chooser.IsMultiple ? "yes" : "no")})", null);
    }

    /// <summary>
    /// Forgets the open chooser after it was answered, went stale (navigation) or was found
    /// detached. Only <paramref name="chooser"/> itself for the per-call cleanup: another thread
    /// may have opened a newer one meanwhile. <c>null</c> (navigation) forgets unconditionally.
    /// </summary>
    private void ForgetFileChooser(IPlaywrightFileChooser? chooser = null)
    {
        lock (_fileChooserLock)
        {
            // The signal is renewed together with the field, so the next
            // AwaitInFlightFileChooserAsync waits on a task a future RegisterFileChooser can
            // complete, not on one already completed.
            if (chooser is null || ReferenceEquals(_openFileChooser, chooser))
            {
                _openFileChooser = null;
                _fileChooserOpened = NewSignal();
            }
        }
    }

    // --- Dialogs: alert/confirm/prompt/beforeunload opened by the page. The dialog is held open
    // --- until answered through AnswerDialogAsync, which then drains the page calls it blocked.

    public WebDialog? OpenDialog
    {
        get
        {
            lock (_dialogLock)
            {
                // A new WebDialog is built on each read, so callers get a snapshot and never the
                // Playwright dialog itself.
                return _openDialog is { } dialog
                    ? new WebDialog(ParseDialogType(dialog.Type), dialog.Message, dialog.DefaultValue)
                    : null;
            }
        }
    }

    public async Task AnswerDialogAsync(bool accept, string? promptText = null, CancellationToken cancellationToken = default)
    {
        IPlaywrightDialog dialog;
        lock (_dialogLock)
        {
            dialog = _openDialog
                ?? throw new AgentOsException("No dialog is open. Only an alert, confirm or prompt the page opened can be answered.");
        }
        try
        {
            // The prompt text is passed only on accept; a dismissal takes no text.
            await (accept ? dialog.AcceptAsync(promptText) : dialog.DismissAsync()).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Already answered another way — the dialog is gone either way.
            ForgetDialog(dialog);
            throw new AgentOsException($"The dialog could not be answered: {ex.Message}", ex);
        }
        ForgetDialog(dialog);
        _reporter.AddMessage(
            ReporterRoleName,
            $"{DialogTypeName(ParseDialogType(dialog.Type))} dialog answered: {(accept ? "OK" : "Cancel")}" +
            (accept && promptText is not null ? $" with '{promptText}'" : ""),
            null);
        // The calls the dialog blocked get a short window to finish before the caller reads the
        // page again.
        await DrainBlockedCallsAsync(cancellationToken).ConfigureAwait(false);
    }

    private void RegisterDialog(IPlaywrightDialog dialog)
    {
        lock (_dialogLock)
        {
            _openDialog = dialog;
            // As with choosers, the signal stays completed until ForgetDialog replaces it, so
            // every RaceDialogAsync started meanwhile sees the dialog at once.
            _dialogOpened.TrySetResult();
        }
        _reporter.AddMessage(
            ReporterRoleName,
            $"{DialogTypeName(ParseDialogType(dialog.Type))} dialog opened: '{dialog.Message}'",
            null);
    }

    /// <summary>
    /// Forgets the open dialog after it was answered or went away. Only <paramref name="dialog"/>
    /// itself: a newer dialog may have opened meanwhile.
    /// </summary>
    private void ForgetDialog(IPlaywrightDialog dialog)
    {
        lock (_dialogLock)
        {
            // Comparing by reference keeps a newer dialog registered while an older one was being
            // answered from being dropped.
            if (ReferenceEquals(_openDialog, dialog))
            {
                _openDialog = null;
                _dialogOpened = NewSignal();
            }
        }
    }

    /// <summary>
    /// Runs a page call behind the dialog guard: a call the open dialog blocks is registered, so
    /// <see cref="DrainBlockedCallsAsync"/> can let it finish once the dialog is answered.
    /// </summary>
    private async Task GuardAsync(Task call)
    {
        // False means a dialog opened first: the call is now registered as blocked and the method
        // returns without its result, so the action counts as done while the page is held by the
        // dialog.
        if (!await RaceDialogAsync(call).ConfigureAwait(false))
        {
            return;
        }
        // The call has already completed here, so this await never waits; it only rethrows the
        // call's exception to the caller.
        await call.ConfigureAwait(false); // observes the finished call's exception
    }

    /// <summary>
    /// Waits for <paramref name="call"/> or an open dialog, whichever comes first; returns
    /// <c>true</c> when the call finished, registering it as dialog-blocked when the dialog
    /// came first.
    /// </summary>
    private async Task<bool> RaceDialogAsync(Task call)
    {
        Task opened;
        lock (_dialogLock)
        {
            opened = _dialogOpened.Task;
        }
        // The dialog signal is read under the lock before the race: ForgetDialog swaps in a fresh
        // signal once a dialog is answered, so a call started after the answer races the new,
        // unsignaled task instead of one that already completed and would count every call as
        // blocked at once.
        if (ReferenceEquals(await Task.WhenAny(call, opened).ConfigureAwait(false), call))
        {
            return true;
        }
        lock (_dialogLock)
        {
            // A blocked call is kept rather than abandoned, because it only resolves once the
            // dialog is answered; DrainBlockedCallsAsync later waits on it and observes its fault
            // so it does not go unobserved.
            _blockedCalls.Add(call);
        }
        return false;
    }

    /// <summary>
    /// Gives the blocked calls up to <see cref="BlockedCallDrain"/> to finish, logging whatever
    /// they fail with.
    /// </summary>
    private async Task DrainBlockedCallsAsync(CancellationToken cancellationToken)
    {
        Task[] blocked;
        lock (_dialogLock)
        {
            blocked = [.. _blockedCalls];
            _blockedCalls.Clear();
        }
        if (blocked.Length == 0)
        {
            return;
        }
        // WhenAll is awaited together with a delay so that a call which never finishes cannot hold
        // the answer for longer than BlockedCallDrain, for example five seconds.
        Task all = Task.WhenAll(blocked);
        // A canceled token ends the delay early, and the drain then stops waiting without
        // throwing.
        await Task.WhenAny(all, Task.Delay(BlockedCallDrain, cancellationToken)).ConfigureAwait(false);
        // The continuation is attached whether or not the drain window elapsed, so a call that
        // faults after the window is still observed and logged rather than lost; successful and
        // canceled calls are not logged.
        _ = all.ContinueWith(
            task => _logger.LogDebug(task.Exception, "A page call blocked by a dialog failed after it was answered"),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Dismisses an open dialog at teardown, logging instead of throwing when it cannot be
    /// dismissed.
    /// </summary>
    private async Task DismissOpenDialogQuietlyAsync()
    {
        try
        {
            await AnswerDialogAsync(accept: false).ConfigureAwait(false);
        }
        catch (AgentOsException ex)
        {
            _logger.LogDebug(ex, "Could not dismiss the open dialog at teardown");
        }
    }

    /// <summary>
    /// Throws while an open dialog blocks the page, telling the caller to answer it first.
    /// </summary>
    private void ThrowIfDialogOpen()
    {
        if (OpenDialog is { } dialog)
        {
            throw new AgentOsException(
                $"A {DialogTypeName(dialog.Type)} dialog blocks the page: '{dialog.Message}'. " +
                $"Answer it with answer_dialog before interacting with the page again.");
        }
    }

    /// <summary>Playwright's lowercase dialog type names (<c>IDialog.Type</c>).</summary>
    internal static WebDialogType ParseDialogType(string type) => type switch
    {
        "confirm" => WebDialogType.Confirm,
        "prompt" => WebDialogType.Prompt,
        "beforeunload" => WebDialogType.BeforeUnload,
        _ => WebDialogType.Alert,
    };

    internal static string DialogTypeName(WebDialogType? type) => type switch
    {
        WebDialogType.Confirm => "confirm",
        WebDialogType.Prompt => "prompt",
        WebDialogType.BeforeUnload => "leave-page",
        _ => "alert",
    };

    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
        => throw NotSupported("getting the mouse position");

    public Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
        => throw NotSupported("setting the mouse position");

    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default)
        => throw NotSupported("listing displays");

    public Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
        => throw NotSupported("setting the active display");

    public Task RunCommandAsync(string command, int timeoutMs = 30000, CancellationToken cancellationToken = default)
        // A browser has no shell.
        => throw NotSupported("running shell commands");

    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
        => throw NotSupported("getting system information");

    /// <summary>Playwright's lowercase browser name for a <see cref="WebBrowserType"/>.</summary>
    internal static string BrowserTypeName(WebBrowserType browserType) => browserType switch
    {
        WebBrowserType.Firefox => "firefox",
        WebBrowserType.Webkit => "webkit",
        _ => "chromium",
    };

    /// <summary>Playwright's mouse button name for a cross-backend button.</summary>
    internal static string ButtonName(MouseButton button) => button switch
    {
        MouseButton.Middle => "middle",
        MouseButton.Right => "right",
        _ => "left",
    };

    private static NotSupportedException NotSupported(string operation)
        => new($"The Playwright device layer does not support {operation} (parity with the Python SDK's PlaywrightAgentOs).");

    private Task InstallAsync(string[] args, string errorMessage, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Running playwright {Args}", string.Join(' ', args));
        return PlaywrightBrowsers.RunAsync(args, errorMessage, _installRunner, cancellationToken);
    }
}
