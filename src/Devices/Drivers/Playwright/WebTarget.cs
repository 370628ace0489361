using BridaVan.Tools.Drivers.Base;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Web;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     A browser exposed to the graph: the <see cref="GraphSlot.Web" /> slot. The same
///     <see cref="ScreenTarget{TDevice,TScreen}" />- and <see cref="VisualTarget" />-driven
///     device the filter used to open — but observable, so the graph can change one tab while
///     the others keep running — with the browser-specific operations on top.
/// </summary>
public sealed class WebTarget : ITarget, IScreenTarget<WebScreen>
{
    /// <summary>
    /// Every device call goes through Device(), which yields the live client or fails with the
    /// driver's Unreachable message when no browser is open.
    /// </summary>
    private readonly ScreenTarget<WebPlaywrightClient, WebScreen> _screen;
    /// <summary>
    /// Supplied by the driver; called after navigations so page info and change notifications stay
    /// in step with the browser.
    /// </summary>
    private readonly Func<Task> _pageChanged;

    /// <summary>Internal: a <see cref="WebTarget" /> comes from its driver, never standalone.</summary>
    internal WebTarget(
        ScreenTarget<WebPlaywrightClient, WebScreen> screen,
        Func<Task> pageChanged
    )
    {
        _screen = screen;
        // Re-raised with this wrapper as the sender rather than the inner screen target, so
        // listeners see the WebTarget they subscribed to. The lambda's argument is deliberately
        // ignored.
        screen.Changed += target => Changed?.Invoke(this);
        _pageChanged = pageChanged;
    }

    /// <summary>
    /// Identity, name, class and state all come from the inner screen target, so this wrapper never
    /// holds its own copy that could drift.
    /// </summary>
    public string Id => _screen.Id;

    public string Name => _screen.Name;

    public string Class => _screen.Class;

    public TargetState State => _screen.State;

    /// <inheritdoc />
    public event Action<ITarget>? Changed;

    /// <summary>
    /// Passes through to the screen target, whose Changed event this wrapper re-raises under its
    /// own identity.
    /// </summary>
    internal void NotifyChanged() => _screen.NotifyChanged();

    public ScreenProjection? Projection => _screen.Projection;

    public IReadOnlyList<Capability> Capabilities => _screen.Capabilities;

    /// <inheritdoc />
    public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) => _screen.BindAsync(vision, cancellationToken);

    /// <summary>
    /// Explicit implementation keeps the raw screen off the public surface; only IScreenTarget
    /// consumers reach it.
    /// </summary>
    WebScreen? IScreenTarget<WebScreen>.Screen => _screen.Screen;

    /// <summary>Where downloads land (absolute path; null while the browser is down).</summary>
    public string? DownloadDirectory => _screen.DeviceNow?.DownloadDirectory;

    /// <summary>Navigates the open page to <paramref name="url" />.</summary>
    public async Task GotoAsync(string url, CancellationToken cancellationToken = default)
    {
        // Navigation goes through the device first; the page-changed callback runs only after it
        // completes, so a thrown navigation leaves the recorded url and title as they were.
        await _screen.Device().GotoAsync(url, cancellationToken);
        // Refreshes the driver's url and title and raises Changed, so status readers see the new
        // page without waiting for any other event.
        await _pageChanged();
    }

    /// <summary>Goes back one the history entry.</summary>
    public async Task BackAsync(CancellationToken cancellationToken = default)
    {
        // Same order as navigation: move in history, then report the page change.
        await _screen.Device().BackAsync(cancellationToken);
        await _pageChanged();
    }

    /// <summary>Goes forward one the history entry.</summary>
    public async Task ForwardAsync(CancellationToken cancellationToken = default)
    {
        // A forward step with no forward history still triggers a page-info refresh afterwards.
        await _screen.Device().ForwardAsync(cancellationToken);
        await _pageChanged();
    }

    /// <summary>Returns the title of the open page.</summary>
    public Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default) => _screen.Device().GetPageTitleAsync(cancellationToken);

    /// <summary>Returns the url of the open page.</summary>
    public Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default) => _screen.Device().GetPageUrlAsync(cancellationToken);

    /// <summary>
    ///     Extracts text blocks from the open page — the complete document by default (or
    ///     <paramref name="scope" />'s subtree), in document order. This is how answers are
    ///     found that the viewport alone would miss: below the fold, behind a scroll container.
    /// </summary>
    public Task<IReadOnlyList<string>> ReadPageAsync(
        WebPageContent content,
        WebElementScope? scope = null,
        CancellationToken cancellationToken = default
    ) => _screen.Device().ReadPageAsync(content, scope, cancellationToken);

    /// <summary>
    ///     Explicit downloads settlement for a flow consuming files: every download the browser
    ///     has, settled to its terminal state, with a failed one surfaced as an error (Rule 6).
    /// </summary>
    public Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(CancellationToken cancellationToken = default) => _screen.Device().WaitUntilDownloadsCompleteAsync(cancellationToken);

    /// <summary>
    ///     Where an open file chooser stands — its <see cref="WebFileChooser.IsOpen" /> is all a
    ///     poll needs; <see cref="SetFileChooserFilesAsync" /> fills it (Rule 11).
    /// </summary>
    public Task<WebFileChooser> GetOpenFileChooserAsync(CancellationToken cancellationToken = default) => _screen.Device().GetOpenFileChooserAsync(cancellationToken);

    /// <summary>Fills the open file chooser with <paramref name="paths" />.</summary>
    public Task SetFileChooserFilesAsync(
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default
    ) => _screen.Device().SetFileChooserFilesAsync(paths, cancellationToken);

    /// <summary>Answers the open JavaScript dialog (alert/confirm/prompt); <paramref name="promptText" /> for prompts.</summary>
    public Task AnswerDialogAsync(
        bool accept,
        string? promptText = null,
        CancellationToken cancellationToken = default
    ) => _screen.Device().AnswerDialogAsync(accept, promptText, cancellationToken);

    /// <summary>The visible viewport — the agent's eyes on a page.</summary>
    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) => _screen.Device().ScreenshotAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.MouseMoveAsync" />
    public Task MouseMoveAsync(
        int x,
        int y,
        int durationMs = 500,
        CancellationToken cancellationToken = default
    ) => _screen.Device().MouseMoveAsync(x, y, durationMs, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.ClickAsync" />
    public Task ClickAsync(
        BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left,
        int count = 1,
        CancellationToken cancellationToken = default
    ) => _screen.Device().ClickAsync(button, count, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.MouseDownAsync" />
    public Task MouseDownAsync(
        BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left,
        CancellationToken cancellationToken = default
    ) => _screen.Device().MouseDownAsync(button, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.MouseUpAsync" />
    public Task MouseUpAsync(
        BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left,
        CancellationToken cancellationToken = default
    ) => _screen.Device().MouseUpAsync(button, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.MouseScrollAsync" />
    public Task MouseScrollAsync(
        int dx,
        int dy,
        CancellationToken cancellationToken = default
    ) => _screen.Device().MouseScrollAsync(dx, dy, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetMousePositionAsync" />
    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default) => _screen.Device().GetMousePositionAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.SetMousePositionAsync" />
    public Task SetMousePositionAsync(
        int x,
        int y,
        CancellationToken cancellationToken = default
    ) => _screen.Device().SetMousePositionAsync(x, y, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.TypeAsync" />
    public Task TypeAsync(
        string text,
        int typingSpeed = 50,
        CancellationToken cancellationToken = default
    ) => _screen.Device().TypeAsync(text, typingSpeed, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.KeyDownAsync" />
    public Task KeyDownAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default
    ) => _screen.Device().KeyDownAsync(key, modifiers, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.KeyUpAsync" />
    public Task KeyUpAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        CancellationToken cancellationToken = default
    ) => _screen.Device().KeyUpAsync(key, modifiers, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.KeyTapAsync" />
    public Task KeyTapAsync(
        Key key,
        ModifierKeys modifiers = ModifierKeys.None,
        int count = 1,
        CancellationToken cancellationToken = default
    ) => _screen.Device().KeyTapAsync(key, modifiers, count, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.ListDisplaysAsync" />
    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default) => _screen.Device().ListDisplaysAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetActiveDisplayAsync" />
    public Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default) => _screen.Device().GetActiveDisplayAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.SetDisplayAsync" />
    public Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default) => _screen.Device().SetDisplayAsync(display, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.RunCommandAsync" />
    public Task RunCommandAsync(
        string command,
        int timeoutMs = 30000,
        CancellationToken cancellationToken = default
    ) => _screen.Device().RunCommandAsync(command, timeoutMs, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.ListWindowsAsync" />
    public Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default) => _screen.Device().ListWindowsAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.SetActiveWindowAsync" />
    public Task<int> SetActiveWindowAsync(
        long processId,
        long windowId,
        CancellationToken cancellationToken = default
    ) => _screen.Device().SetActiveWindowAsync(processId, windowId, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetSystemInfoAsync" />
    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default) => _screen.Device().GetSystemInfoAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetFileNamesAsync" />
    public Task<IReadOnlyList<string>> GetFileNamesAsync(
        string absoluteDirectoryPath,
        CancellationToken cancellationToken = default
    ) => _screen.Device().GetFileNamesAsync(absoluteDirectoryPath, cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetFileAsync" />
    public Task<byte[]> GetFileAsync(
        string path,
        CancellationToken cancellationToken = default
    ) => _screen.Device().GetFileAsync(path, cancellationToken);
}
