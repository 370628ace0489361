using System.Diagnostics;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Imaging;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Playwright;

namespace BridaVan.Tools.Web;

using MouseButton = BridaVan.Tools.Computer.MouseButton;

/// <summary>
/// Playwright-backed device layer driving a local browser window: a Playwright session, a live
/// screenshot and keyboard/mouse input in the browser viewport, plus navigation, downloads, file
/// choosers and native page dialogs. Host-only operations are not supported.
/// </summary>
public class WebPlaywrightClient : IAsyncDisposable
{
  private static readonly TimeSpan FileChooserEventGrace = TimeSpan.FromMilliseconds(150);

  // How long a call blocked by a dialog gets to finish once the dialog is answered. A bounded
  // wait, never an indefinite one.
  private static readonly TimeSpan BlockedCallDrain = TimeSpan.FromSeconds(5);

  private const string InitialUrl = "data:text/html,<html><body><h1>Starting...</h1></body></html>";

  private const int DownloadEventGraceMs = 100;

  public const int MaxReadElements = 100;

  private readonly ILogger _logger;
  private readonly WebBrowserType _browserType;
  private readonly bool _installBrowser;
  private readonly bool _installDependencies;
  private readonly string? _downloadDir;

  /// <summary>Creates the live browser session; a seam so tests can run without a browser.</summary>
  private readonly Func<CancellationToken, Task<IPlaywrightSession>> _sessionFactory;

  /// <summary>Runs the playwright CLI against the session's Node driver; a seam for tests.</summary>
  private readonly Func<string[], int> _installRunner;

  // Written only by ConnectAsync/DisconnectAsync.
  private IPlaywrightSession? _session;

  private readonly Lock _downloadLock = new();
  private readonly List<IPlaywrightDownload> _pendingDownloads = [];
  private readonly List<string> _downloadedFiles = [];
  private readonly List<string> _downloadErrors = [];

  private readonly Lock _fileChooserLock = new();
  private TaskCompletionSource _fileChooserOpened = NewSignal();
  private IPlaywrightFileChooser? _openFileChooser;
  private long? _lastInputEndedAt;

  private readonly Lock _dialogLock = new();
  private TaskCompletionSource _dialogOpened = NewSignal();
  private IPlaywrightDialog? _openDialog;

  // A page call blocked by a dialog is recorded here, so the answer can drain it.
  private readonly List<Task> _blockedCalls = [];

  // The last captured frame, served while a dialog blocks the page.
  private ImageData? _lastScreenshot;

  /// <summary>Creates a Playwright device client driving <paramref name="browserType"/>.</summary>
  /// <param name="browserType">Which browser to drive.</param>
  /// <param name="headless">Run the browser without a window.</param>
  /// <param name="viewportSize">Browser viewport dimensions.</param>
  /// <param name="slowMo">Delay applied to every browser action, in milliseconds (debugging).</param>
  /// <param name="installBrowser">When set (default), <see cref="ConnectAsync"/> runs
  /// <c>playwright install &lt;browser&gt;</c> before starting the session.</param>
  /// <param name="installDependencies">When set, <see cref="ConnectAsync"/> also runs
  /// <c>playwright install-deps</c> (runs before the browser install).</param>
  /// <param name="downloadDir">Directory browser downloads are persisted into. When null (the
  /// default) downloads are not persisted. The persisted files are readable afterwards via
  /// <see cref="WaitUntilDownloadsCompleteAsync"/> and <see cref="DownloadedFiles"/>.</param>
  /// <param name="logger">Logger for device and browser diagnostics; defaults to a logger that
  /// discards everything.</param>
  /// <param name="autoFollowNewTab">When set (default), the session follows a newly opened
  /// tab.</param>
  /// <param name="windowSize">The initial browser window's size; null keeps the viewport
  /// behavior.</param>
  public WebPlaywrightClient(
    WebBrowserType browserType = WebBrowserType.Chromium,
    bool headless = false,
    WebViewportSize? viewportSize = null,
    int slowMo = 0,
    bool installBrowser = true,
    bool installDependencies = false,
    string? downloadDir = null,
    ILogger? logger = null,
    bool autoFollowNewTab = true,
    PixelSize? windowSize = null)
    : this(
        (_) => PlaywrightSession.CreateAsync(
          browserType, headless, slowMo, viewportSize, windowSize, autoFollowNewTab),
        browserType, installBrowser, installDependencies, null, downloadDir, logger)
  {
  }

  /// <summary>Wires the client over an injectable session factory and install runner.</summary>
  internal WebPlaywrightClient(
    Func<CancellationToken, Task<IPlaywrightSession>> sessionFactory,
    WebBrowserType browserType = WebBrowserType.Chromium,
    bool installBrowser = true,
    bool installDependencies = false,
    Func<string[], int>? installRunner = null,
    string? downloadDir = null,
    ILogger? logger = null)
  {
    _sessionFactory = sessionFactory;
    _logger = logger ?? NullLogger.Instance;
    _browserType = browserType;
    _installBrowser = installBrowser;
    _installDependencies = installDependencies;
    _installRunner = installRunner ?? Program.Main;
    _downloadDir = downloadDir;
  }

  private IPlaywrightPage Page => _session?.Page
    ?? throw new AgentOSException("No active page. Call connect() first.");

  /// <summary>Installs the playwright system dependencies and browser (per the settings the
  /// client was created with) and starts the Playwright session, navigating to a blank page.
  /// A no-op when already connected.</summary>
  public virtual async Task ConnectAsync(CancellationToken cancellationToken = default)
  {
    // Connecting twice is a no-op, so installs and session creation run at most once per connected
    // session.
    if (_session is not null)
    {
      return;
    }

    // System dependencies are installed before the browser, matching the order the settings
    // describe; either failure stops the connect before any session exists.
    if (_installDependencies)
    {
      await InstallAsync(["install-deps"], "Failed to install system dependencies",
        cancellationToken).ConfigureAwait(false);
    }

    if (_installBrowser)
    {
      await InstallAsync(["install", PlaywrightBrowsers.BrowserTypeName(_browserType)],
        $"Failed to install {PlaywrightBrowsers.BrowserTypeName(_browserType)} browser",
        cancellationToken).ConfigureAwait(false);
    }

    _logger.LogInformation("Starting {BrowserType} browser session", _browserType);
    _session = await _sessionFactory(cancellationToken).ConfigureAwait(false);
    // Handlers are attached before the first navigation so a download, chooser or dialog raised by
    // the initial page is not missed.
    _session.Page.OnDownload(RegisterDownload);
    _session.Page.OnFileChooser(RegisterFileChooser);
    _session.Page.OnDialog(RegisterDialog);
    // The initial page is an inline data URL, so connecting needs no network.
    await _session.Page.GotoAsync(InitialUrl).ConfigureAwait(false);
  }

  /// <summary>Flushes pending downloads, closes the session and reports any download failure.
  /// A no-op when not connected.</summary>
  public virtual async Task DisconnectAsync(CancellationToken cancellationToken = default)
  {
    if (_session is not null)
    {
      // The dialog is dismissed first because page calls stay blocked while it is open, and a
      // blocked page would stall the download flush and session teardown below.
      if (OpenDialog is not null)
      {
        // The browser is closing anyway — dismiss the open dialog quietly rather than raising
        // out of teardown.
        await DismissOpenDialogQuietlyAsync().ConfigureAwait(false);
      }

      // Downloads are saved before the session is disposed, because a download can no longer be
      // saved once its browser is gone.
      await DeliverAndFlushDownloadsAsync(cancellationToken).ConfigureAwait(false);
      await _session.DisposeAsync().ConfigureAwait(false);
      // Cleared after disposal so a later ConnectAsync starts a fresh session.
      _session = null;
      _logger.LogInformation("Closed browser session");
    }

    // This runs even when not connected, so errors gathered by earlier flushes are still raised
    // once here.
    ThrowDownloadErrors();
  }

  /// <summary>Disconnects the session, if connected.</summary>
  public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

  /// <summary>Captures a screenshot of the browser viewport, then persists any downloads picked
  /// up meanwhile. While a dialog is open the last captured frame is returned instead.</summary>
  public virtual async Task<ImageData> ScreenshotAsync(
    CancellationToken cancellationToken = default)
  {
    ImageData screenshot = await CaptureScreenshotAsync().ConfigureAwait(false);
    await FlushDownloadsAsync().ConfigureAwait(false);
    return screenshot;
  }

  private async Task<ImageData> CaptureScreenshotAsync()
  {
    if (OpenDialog is null)
    {
      // The capture is raced against a dialog: a page showing a native dialog may never answer the
      // screenshot call.
      Task<byte[]> capture = Page.ScreenshotAsync();
      if (await RaceDialogAsync(capture).ConfigureAwait(false))
      {
        ImageData frame = ImageData.FromBytes(await capture.ConfigureAwait(false));
        // Cached so a later call made while a dialog is open can still return a frame.
        _lastScreenshot = frame;
        return frame;
      }
    }

    // A dialog is (or just became) open: serve the last frame so the caller sees the open state
    // until it is answered with answer_dialog.
    return _lastScreenshot
      ?? throw new AgentOSException(
        $"A {DialogTypeName(OpenDialog?.Type)} dialog blocks the page before a first screenshot was taken. Answer it first.");
  }

  /// <summary>Moves the mouse to viewport coordinates.</summary>
  public virtual async Task MouseMoveAsync(int x, int y, int durationMs = 500,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    await GuardAsync(Page.MouseMoveAsync(x, y)).ConfigureAwait(false);
  }

  /// <summary>Clicks <paramref name="count"/> times, or until a dialog the click opens blocks
  /// the page.</summary>
  public virtual async Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    // The loop re-checks for a dialog before each click, so a click that opens one stops the
    // remaining clicks instead of failing on them.
    for (int i = 0; i < count && OpenDialog is null; i++)
    {
      await MouseDownAsync(button, cancellationToken).ConfigureAwait(false);
      await MouseUpAsync(button, cancellationToken).ConfigureAwait(false);
    }
  }

  /// <summary>Presses a mouse button.</summary>
  public virtual async Task MouseDownAsync(MouseButton button = MouseButton.Left,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    await GuardAsync(Page.MouseDownAsync(ButtonName(button))).ConfigureAwait(false);
  }

  /// <summary>Releases a mouse button.</summary>
  public virtual async Task MouseUpAsync(MouseButton button = MouseButton.Left,
    CancellationToken cancellationToken = default)
  {
    // Unlike most input methods this does not refuse while a dialog is open, so a button already
    // pressed can still be released.
    await GuardAsync(Page.MouseUpAsync(ButtonName(button))).ConfigureAwait(false);
    // Recording the end of input starts the grace window in which a file chooser opened by this
    // input is still awaited.
    MarkInputEnded();
  }

  /// <summary>Scrolls the page by a wheel delta.</summary>
  public virtual async Task MouseScrollAsync(int dx, int dy,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    await GuardAsync(Page.MouseWheelAsync(dx, dy)).ConfigureAwait(false);
  }

  /// <summary>Types text, with a per-character delay derived from the typing speed
  /// (characters per second; 0 or below uses the browser's instant typing).</summary>
  public virtual async Task TypeAsync(string text, int typingSpeed = 50,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    // Speed is in characters per second, so 50 gives 1000 / 50 = 20 ms between characters, and 0
    // or a negative value gives no delay.
    float delayMs = typingSpeed > 0 ? 1000f / typingSpeed : 0f;
    await GuardAsync(Page.KeyboardTypeAsync(text, delayMs)).ConfigureAwait(false);
  }

  /// <summary>Presses keys down, holding any modifier keys first.</summary>
  public virtual async Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None,
    CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    IPlaywrightPage page = Page;
    // Modifiers go down before the key so the page sees the chord, for example Shift held before
    // the letter.
    foreach (string modifier in PlaywrightKeyConverter.ConvertModifiers(modifiers))
    {
      await GuardAsync(page.KeyboardDownAsync(modifier)).ConfigureAwait(false);
    }

    await GuardAsync(page.KeyboardDownAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);
    MarkInputEnded();
  }

  /// <summary>Releases keys, then the held modifier keys.</summary>
  public virtual async Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None,
    CancellationToken cancellationToken = default)
  {
    // Releasing is not refused while a dialog is open, so keys and modifiers held earlier can
    // still be let go.
    IPlaywrightPage page = Page;
    // The key is released before the modifiers, the reverse of the press order in KeyDownAsync.
    await GuardAsync(page.KeyboardUpAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);
    foreach (string modifier in PlaywrightKeyConverter.ConvertModifiers(modifiers))
    {
      await GuardAsync(page.KeyboardUpAsync(modifier)).ConfigureAwait(false);
    }

    MarkInputEnded();
  }

  /// <summary>Presses a key chord the given number of times.</summary>
  public virtual async Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None,
    int count = 1, CancellationToken cancellationToken = default)
  {
    IPlaywrightPage page = Page;
    ThrowIfDialogOpen();
    // Converted once and reused for every repetition of the chord.
    IReadOnlyList<string> modifierKeys = PlaywrightKeyConverter.ConvertModifiers(modifiers);
    // As with clicks, repetitions stop as soon as a dialog opens.
    for (int i = 0; i < count && OpenDialog is null; i++)
    {
      foreach (string modifier in modifierKeys)
      {
        await GuardAsync(page.KeyboardDownAsync(modifier)).ConfigureAwait(false);
      }

      await GuardAsync(page.KeyboardPressAsync(PlaywrightKeyConverter.Convert(key))).ConfigureAwait(false);

      // Modifiers are released after each press, so every repetition is a complete chord.
      foreach (string modifier in modifierKeys)
      {
        await GuardAsync(page.KeyboardUpAsync(modifier)).ConfigureAwait(false);
      }
    }

    MarkInputEnded();
  }

  /// <summary>Reports the active browser window as a single <c>Display</c> using the viewport size.</summary>
  public virtual Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
  {
    (int width, int height) = Page.ViewportSize
      ?? throw new AgentOSException("No viewport size.");
    // The browser viewport is always reported as display 1.
    return Task.FromResult(new DisplayInfo(1, "Display", width, height));
  }

  /// <summary>Navigates to a URL, discarding any file chooser left open on the previous page.</summary>
  public virtual async Task GotoAsync(string url, CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    IPlaywrightPage page = Page;
    await GuardAsync(page.GotoAsync(url)).ConfigureAwait(false);
    // A chooser from the previous page cannot be answered after navigation, so it is dropped
    // without an identity check.
    ForgetFileChooser();
  }

  /// <summary>Navigates back one history entry, discarding any file chooser left open on the previous page.</summary>
  public virtual async Task BackAsync(CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    IPlaywrightPage page = Page;
    await GuardAsync(page.GoBackAsync()).ConfigureAwait(false);
    ForgetFileChooser();
  }

  /// <summary>Navigates forward one history entry, discarding any file chooser left open on the previous page.</summary>
  public virtual async Task ForwardAsync(CancellationToken cancellationToken = default)
  {
    ThrowIfDialogOpen();
    IPlaywrightPage page = Page;
    await GuardAsync(page.GoForwardAsync()).ConfigureAwait(false);
    ForgetFileChooser();
  }

  /// <summary>Returns the current page title.</summary>
  public virtual async Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default)
    => await Page.TitleAsync().ConfigureAwait(false);

  /// <summary>Returns the current page URL.</summary>
  public virtual Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default)
    => Task.FromResult(Page.Url);

  /// <summary>
  /// Reads actionable page content as indexed element lines. A dialog blocking the page raises
  /// the dialog error.
  /// </summary>
  public virtual async Task<IReadOnlyList<string>> ReadPageAsync(WebPageContent content,
    WebElementScope? scope = null, CancellationToken cancellationToken = default)
  {
    // Cancellation is honored only before the read starts; the read itself takes no token.
    cancellationToken.ThrowIfCancellationRequested();
    ThrowIfDialogOpen();
    try
    {
      return await Page.ReadAsync(content, scope).ConfigureAwait(false);
    }
    catch (PlaywrightException error)
    {
      // Playwright failures are rewrapped so callers see the same exception type as the other page
      // errors.
      throw new AgentOSException($"The page could not be read: {error.Message}", error);
    }
  }

  /// <summary>The directory browser downloads are persisted into.</summary>
  public virtual string? DownloadDirectory => _downloadDir;

  /// <summary>Full paths of browser downloads completed so far, in completion order.</summary>
  public virtual IReadOnlyList<string> DownloadedFiles => [.. _downloadedFiles];

  /// <summary>Waits until all started downloads finish, persists them into the download
  /// directory and returns their paths.</summary>
  public virtual async Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(
    CancellationToken cancellationToken = default)
  {
    await DeliverAndFlushDownloadsAsync(cancellationToken).ConfigureAwait(false);
    ThrowDownloadErrors();
    return DownloadedFiles;
  }

  private void RegisterDownload(IPlaywrightDownload download)
  {
    // Without a download directory, download events are ignored and nothing is queued.
    if (_downloadDir is null)
    {
      return;
    }

    using (_downloadLock.EnterScope())
    {
      _pendingDownloads.Add(download);
    }
  }

  private async Task DeliverAndFlushDownloadsAsync(CancellationToken cancellationToken)
  {
    if (_downloadDir is null)
    {
      return;
    }

    // The grace delay is skipped when no session exists, since no further download events can
    // arrive.
    if (_session is not null)
    {
      // Give the browser a moment to deliver pending download events before draining.
      await Task.Delay(DownloadEventGraceMs, cancellationToken).ConfigureAwait(false);
    }

    await FlushDownloadsAsync().ConfigureAwait(false);
  }

  private async Task FlushDownloadsAsync()
  {
    if (_downloadDir is null)
    {
      return;
    }

    IPlaywrightDownload[] pending;
    using (_downloadLock.EnterScope())
    {
      // The queue is copied and emptied under the lock, then saved outside it, so a download event
      // arriving during a slow save never waits on the lock.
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
    // Only the file-name part of the page's suggested name is kept, so the saved file always lands
    // directly in the download directory.
    string suggestedName = Path.GetFileName(download.SuggestedFilename);
    // The target name is made unique before saving, so a second download with the same name gets a
    // suffix rather than replacing the first.
    string target = ToUniquePath(Path.Combine(_downloadDir!, suggestedName));
    try
    {
      Directory.CreateDirectory(_downloadDir!);
      await download.SaveAsAsync(target).ConfigureAwait(false);
    }
    catch (Exception error) when (Boundary.Tolerates(error))
    {
      // A partly written file is removed so a failed download leaves no file behind in the
      // directory.
      if (File.Exists(target))
      {
        File.Delete(target);
      }

      string message = $"Failed to save download '{suggestedName}': {error.Message}";
      _logger.LogWarning(error, "Failed to save download {SuggestedName}", suggestedName);
      // Failures are collected rather than thrown, so one bad download does not stop the remaining
      // ones from being saved.
      _downloadErrors.Add(message);
      return;
    }

    _downloadedFiles.Add(target);
  }

  private void ThrowDownloadErrors()
  {
    if (_downloadErrors.Count == 0)
    {
      return;
    }

    string message = "Failed to complete downloads:\n" + string.Join("\n", _downloadErrors);
    // The list is cleared before throwing so each failure is reported exactly once.
    _downloadErrors.Clear();
    throw new DownloadException(message);
  }

  /// <summary>Appends a ` (n)` suffix while the path exists so same-named downloads never
  /// overwrite each other.</summary>
  internal static string ToUniquePath(string path)
  {
    // With "report.pdf" present, the loop returns "report (1).pdf", or "report (2).pdf" if that
    // exists too.
    if (!Path.Exists(path))
    {
      return path;
    }

    string directory = Path.GetDirectoryName(path) ?? string.Empty;
    string baseName = Path.GetFileNameWithoutExtension(path);
    string extension = Path.GetExtension(path);
    int index = 1;
    for (; ; )
    {
      string candidate = Path.Combine(directory, $"{baseName} ({index}){extension}");
      if (!Path.Exists(candidate))
      {
        return candidate;
      }

      index++;
    }
  }

  // -- File chooser: the open native upload chooser, owned by the device layer ----------------

  /// <summary>The file chooser of the currently open upload flow, or null when no chooser is
  /// waiting.</summary>
  public virtual async Task<WebFileChooser?> GetOpenFileChooserAsync(
    CancellationToken cancellationToken = default)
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

    string accept;
    try
    {
      accept = await chooser.GetAcceptAsync().ConfigureAwait(false);
    }
    catch (Exception error) when (Boundary.Tolerates(error))
    {
      // The chooser's input detached before the transport could answer — a stale chooser is
      // not an open upload flow, so it is forgotten rather than reported.
      _logger.LogDebug(error, "Dropping a file chooser whose input is gone");
      ForgetFileChooser(chooser);
      return null;
    }

    // An empty or whitespace accept attribute means no type restriction and is reported as null.
    return new WebFileChooser(chooser.IsMultiple,
      string.IsNullOrWhiteSpace(accept) ? null : accept);
  }

  /// <summary>Accepts the open native file chooser with these local file paths. Validation
  /// runs before the transport, so a missing file or a missing chooser fails without handing
  /// playwright the files.</summary>
  public virtual async Task SetFileChooserFilesAsync(IReadOnlyList<string> paths,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(paths);

    IPlaywrightFileChooser? chooser = _session is null
      ? null
      : await AwaitInFlightFileChooserAsync(cancellationToken).ConfigureAwait(false);
    if (chooser is null)
    {
      throw new AgentOSException(
        "No file chooser is open. Click the page's upload button or file field first; the chooser it opens is answered with these files.");
    }

    // Paths are resolved against the current directory before the existence check, so relative
    // paths report their full form in the error.
    string[] resolved = paths.Select(Path.GetFullPath).ToArray();
    string[] missing = resolved.Where(path => !File.Exists(path)).ToArray();
    if (missing.Length > 0)
    {
      throw new AgentOSException(
        $"File(s) not found: {string.Join(", ", missing)}. Pass the full path of an existing file.");
    }

    // A single-file chooser is rejected here with a clear message instead of leaving Playwright to
    // refuse several files.
    if (resolved.Length > 1 && !chooser.IsMultiple)
    {
      throw new AgentOSException(
        $"The file chooser takes a single file, but {resolved.Length} were given. Pass one path.");
    }

    try
    {
      await chooser.SetFilesAsync(resolved).ConfigureAwait(false);
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
      // The chooser is consumed by the attempt either way, so it is forgotten rather than
      // offered for a second attempt.
      ForgetFileChooser(chooser);
      throw new AgentOSException($"The page did not accept the files: {error.Message}", error);
    }

    // The chooser is forgotten only if it is still the open one, so a chooser opened meanwhile
    // survives.
    ForgetFileChooser(chooser);
  }

  /// <summary>The chooser the page opened, or null when none is open. Shortly after an input
  /// ended, a chooser still in flight is awaited within a short grace.</summary>
  private async Task<IPlaywrightFileChooser?> AwaitInFlightFileChooserAsync(
    CancellationToken cancellationToken)
  {
    // Events are pumped only when no dialog is open, because a page blocked by a dialog may not
    // answer the pump.
    if (OpenDialog is null)
    {
      await GuardAsync(Page.PumpEventsAsync()).ConfigureAwait(false);
    }

    Task wait;
    long? lastInput;
    lock (_fileChooserLock)
    {
      // An already open chooser is returned at once, and the input timestamp is consumed so a
      // later call does not wait again.
      if (_openFileChooser is { } open)
      {
        _lastInputEndedAt = null;
        return open;
      }

      wait = _fileChooserOpened.Task;
      // The timestamp is read and cleared together, so the grace applies to the first lookup after
      // an input and never to later ones.
      lastInput = _lastInputEndedAt;
      _lastInputEndedAt = null;
    }

    // A chooser that already opened needs no grace; the grace covers the pending-open case.
    if (lastInput is { } startedAt)
    {
      // With a 150 ms grace and 40 ms elapsed since the input ended, this waits at most 110 ms for
      // the chooser to open; after 150 ms it does not wait at all.
      TimeSpan remaining = FileChooserEventGrace - Stopwatch.GetElapsedTime(startedAt);
      if (remaining > TimeSpan.Zero)
      {
        // Whichever finishes first ends the wait; the chooser is then re-read under the lock below
        // instead of trusting the signal.
        await Task.WhenAny(wait, Task.Delay(remaining, cancellationToken)).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
      }
    }

    lock (_fileChooserLock)
    {
      return _openFileChooser;
    }
  }

  private void MarkInputEnded()
  {
    lock (_fileChooserLock)
    {
      // Stopwatch timestamps are monotonic, so the grace arithmetic is unaffected by wall-clock
      // changes.
      _lastInputEndedAt = Stopwatch.GetTimestamp();
    }
  }

  /// <summary>A fresh signal: <c>TrySetResult</c> is a one-shot, so a new open/close cycle needs a
  /// new source.</summary>
  private static TaskCompletionSource NewSignal()
    => new(TaskCreationOptions.RunContinuationsAsynchronously);

  private void RegisterFileChooser(IPlaywrightFileChooser chooser)
  {
    lock (_fileChooserLock)
    {
      // A newer chooser replaces any earlier one; only the latest is answered.
      _openFileChooser = chooser;
      _fileChooserOpened.TrySetResult();
    }
  }

  /// <summary>Forgets the open chooser. The clear is unconditional without a chooser (navigation)
  /// and identity-guarded from the answering paths, so a chooser the page opens between awaiting
  /// and answering is never cleared by the answer.</summary>
  private void ForgetFileChooser(IPlaywrightFileChooser? chooser = null)
  {
    lock (_fileChooserLock)
    {
      if (chooser is not null && !ReferenceEquals(_openFileChooser, chooser))
      {
        return;
      }

      _openFileChooser = null;
      // A new signal is needed because the old one has already completed and would end the next
      // grace wait at once.
      _fileChooserOpened = NewSignal();
    }
  }

  // -- Dialogs: native page dialogs, owned by the device layer ---------------------------------

  /// <summary>The dialog currently open on the page, or null when none is.</summary>
  public virtual WebDialog? OpenDialog
  {
    get
    {
      lock (_dialogLock)
      {
        // A fresh snapshot is built under the lock on every read, so callers never hold the live
        // Playwright dialog.
        return _openDialog is { } dialog
          ? new WebDialog(ParseDialogType(dialog.Type), dialog.Message, dialog.DefaultValue)
          : null;
      }
    }
  }

  /// <summary>Answers the open native dialog. After the answer, input calls left blocked on the
  /// dialog are drained within a grace window.</summary>
  public virtual async Task AnswerDialogAsync(bool accept, string? promptText = null,
    CancellationToken cancellationToken = default)
  {
    IPlaywrightDialog dialog;
    lock (_dialogLock)
    {
      dialog = _openDialog
        ?? throw new AgentOSException(
          "No dialog is open. Only an alert, confirm or prompt the page opened can be answered.");
    }

    try
    {
      // The prompt text is passed only when accepting; dismissing ignores it.
      await (accept ? dialog.AcceptAsync(promptText) : dialog.DismissAsync()).ConfigureAwait(false);
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
      // The transport refused — e.g. the dialog was already answered some other way.
      ForgetDialog(dialog);
      throw new AgentOSException($"The dialog could not be answered: {error.Message}", error);
    }

    // The dialog is forgotten before draining, so calls released by the answer are not taken as
    // blocked again.
    ForgetDialog(dialog);
    await DrainBlockedCallsAsync(cancellationToken).ConfigureAwait(false);
  }

  private void RegisterDialog(IPlaywrightDialog dialog)
  {
    lock (_dialogLock)
    {
      // A newer dialog replaces the recorded one, and completing the signal releases every call
      // racing against it.
      _openDialog = dialog;
      _dialogOpened.TrySetResult();
    }
  }

  private void ForgetDialog(IPlaywrightDialog dialog)
  {
    lock (_dialogLock)
    {
      // Cleared only when it is still the same dialog, so one that opened during the answer stays
      // recorded.
      if (ReferenceEquals(_openDialog, dialog))
      {
        _openDialog = null;
        // A fresh signal lets calls made after the answer race the next dialog instead of an
        // already completed one.
        _dialogOpened = NewSignal();
      }
    }
  }

  /// <summary>Awaits an input method's page call unless a dialog opens first; then the call is
  /// left recorded for the drain after the answer and this returns without failing.</summary>
  private async Task GuardAsync(Task call)
  {
    // A call that loses the race is left running and recorded, so the input method returns
    // normally and the dialog is reported on the next action.
    if (!await RaceDialogAsync(call).ConfigureAwait(false))
    {
      return; // A dialog opened — the call stays blocked; nothing fails yet.
    }

    await call.ConfigureAwait(false);
  }

  /// <summary>Races a call against a dialog opening: true when the call completed first, false
  /// when the dialog did; a blocked call is then recorded for the answer drain.</summary>
  private async Task<bool> RaceDialogAsync(Task call)
  {
    Task opened;
    lock (_dialogLock)
    {
      // The signal is read under the lock because answering a dialog swaps it for a new one.
      opened = _dialogOpened.Task;
    }

    // A call that finishes in the same moment a dialog opens still counts as completed, because
    // only the returned task is compared.
    if (ReferenceEquals(await Task.WhenAny(call, opened).ConfigureAwait(false), call))
    {
      return true;
    }

    lock (_dialogLock)
    {
      // Recorded so answering the dialog can wait for the call it released.
      _blockedCalls.Add(call);
    }

    return false;
  }

  /// <summary>Waits a bounded window for the calls an answer released. The calls stay in flight
  /// when the window runs out; a blocked call that fails later is only logged.</summary>
  private async Task DrainBlockedCallsAsync(CancellationToken cancellationToken)
  {
    Task[] drained;
    lock (_dialogLock)
    {
      drained = [.. _blockedCalls];
      _blockedCalls.Clear();
    }

    // With nothing blocked, the answer returns without waiting.
    if (drained.Length == 0)
    {
      return;
    }

    Task all = Task.WhenAll(drained);
    // The wait is bounded, so one call that never finishes cannot hold the answer for more than
    // five seconds.
    await Task.WhenAny(all, Task.Delay(BlockedCallDrain, cancellationToken)).ConfigureAwait(false);
    // Failures that arrive after the wait are observed and logged here, so they never surface as
    // unobserved task exceptions.
    _ = all.ContinueWith(
      task => _logger.LogDebug(task.Exception, "A page call blocked by a dialog failed after it was answered"),
      CancellationToken.None,
      TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
        | TaskContinuationOptions.ExecuteSynchronously,
      TaskScheduler.Default);
  }

  /// <summary>Dismisses the open dialog ahead of teardown; a failed answer is only logged.</summary>
  private async Task DismissOpenDialogQuietlyAsync()
  {
    try
    {
      // Answering through the normal path also forgets the dialog and drains calls it blocked.
      await AnswerDialogAsync(accept: false).ConfigureAwait(false);
    }
    catch (AgentOSException error)
    {
      // Only the wrapped answer failure is swallowed, so teardown continues.
      _logger.LogDebug(error, "Could not dismiss the open dialog at teardown");
    }
  }

  /// <summary>Raises the dialog error when a native dialog is open.</summary>
  private void ThrowIfDialogOpen()
  {
    if (OpenDialog is { } dialog)
    {
      throw new AgentOSException(
        $"A {DialogTypeName(dialog.Type)} dialog blocks the page: '{dialog.Message}'. " +
        "Answer it with answer_dialog before interacting with the page again.");
    }
  }

  /// <summary>
  /// Any type not listed, including "alert", maps to Alert.
  /// </summary>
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

  // -- Unsupported in the browser layer --------------------------------------------------------

  /// <summary>Raises — a browser layer has no OS mouse position.</summary>
  public virtual Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
    => throw NotSupported("getting the mouse position");

  /// <summary>Raises — a browser layer cannot warp the host mouse.</summary>
  public virtual Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
    => throw NotSupported("setting the mouse position");

  /// <summary>Raises — a browser layer cannot enumerate host displays.</summary>
  public virtual Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(
    CancellationToken cancellationToken = default) => throw NotSupported("listing displays");

  /// <summary>Raises — a browser layer has a single active display.</summary>
  public virtual Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
    => throw NotSupported("setting the active display");

  /// <summary>Raises — a browser layer runs no host shell commands.</summary>
  public virtual Task RunCommandAsync(string command, int timeoutMs = 30000,
    CancellationToken cancellationToken = default) => throw NotSupported("running shell commands");

  /// <summary>Raises — a browser layer has no host system info.</summary>
  public virtual Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
    => throw NotSupported("getting system information");

  // -- Internals -------------------------------------------------------------------------------

  /// <summary>Maps a button to Playwright's mouse button name.</summary>
  internal static string ButtonName(MouseButton button) => button switch
  {
    MouseButton.Middle => "middle",
    MouseButton.Right => "right",
    _ => "left",
  };

  private static NotSupportedException NotSupported(string operation)
    => new($"The Playwright device layer does not support {operation} (parity with the Python SDK's WebPlaywrightClient).");

  /// <summary>Runs a playwright CLI install and logs the invocation.</summary>
  private Task InstallAsync(string[] args, string errorMessage, CancellationToken cancellationToken)
  {
    // The arguments are logged before running, so a failed install shows which command was
    // attempted.
    _logger.LogInformation("Running playwright {Args}", string.Join(' ', args));
    return PlaywrightBrowsers.RunAsync(args, errorMessage, _installRunner, cancellationToken);
  }

  // -- Window selection ------------------------------------------------------------------------

  /// <summary>Raises — a browser has no local process window list.</summary>
  public virtual Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(
    CancellationToken cancellationToken = default) => throw WindowSelectionNotSupported();

  /// <inheritdoc cref="ListWindowsAsync"/>
  public virtual Task<int> SetActiveWindowAsync(long processId, long windowId,
    CancellationToken cancellationToken = default) => throw WindowSelectionNotSupported();

  private static NotSupportedException WindowSelectionNotSupported()
    => new("A browser does not support window selection. It is available on desktop (BridaVan Controller) targets.");

  // -- Remote file transfer: unsupported on a browser ------------------------------------------

  /// <summary>Raises — a browser has no local directory to list.</summary>
  public virtual Task<IReadOnlyList<string>> GetFileNamesAsync(string absoluteDirectoryPath,
    CancellationToken cancellationToken = default)
    => throw new NotSupportedException("A browser does not support remote file listing.");

  /// <summary>Raises — a browser has no local file content.</summary>
  public virtual Task<byte[]> GetFileAsync(string path,
    CancellationToken cancellationToken = default)
    => throw new NotSupportedException("A browser does not support remote file reading.");
}
