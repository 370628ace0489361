using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// The browser / HTML surface: one <see cref="WebPlaywrightClient"/> owning the browser
/// session, plus the surface's own <see cref="CoordinateScaler"/>. Screenshots and mouse-move
/// coordinates are in the uniform VLM space and are translated to Playwright's viewport space
/// here, never in the capabilities.
/// </summary>
internal sealed class WebScreen
{
    /// <summary>
    /// The client owns the browser session; every action below is forwarded to it unchanged except
    /// screenshots and mouse moves, which pass through the scaler.
    /// </summary>
    private readonly WebPlaywrightClient _client;

    /// <summary>
    /// Maps VLM ↔︎ Playwright viewport coords. <see cref="CoordinateScaler.RealScreenResolution"/>
    /// is set by <see cref="ConnectAsync"/> from the dimensions of a screenshot.
    /// </summary>
    private readonly CoordinateScaler _scaler;

    /// <summary>
    /// The scaler gets this surface's resolution fetcher and a screenshot callback, so it can
    /// obtain the real size and capture a frame on demand when it has none yet.
    /// </summary>
    public WebScreen(WebPlaywrightClient client, VlmCoordinateSpace coordinateSpace, IImageScaler imageScaler)
    {
        _client = client;
        _scaler = new CoordinateScaler(coordinateSpace, imageScaler, FetchRealScreenResolutionAsync, async cancellationToken =>
        {
            // Only the call matters here; the scaled image is discarded.
            await ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Projection reflects the scaler's current state, so it depends on whether a real resolution
    /// has been set.
    /// </summary>
    public ScreenProjection Projection => _scaler.Projection;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The client must be connected before the resolution is fetched, because the fetch takes a
        // screenshot through it.
        await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // The viewport size is read from an actual screenshot's pixel dimensions, so a 1280x720
        // capture makes the real resolution (1280, 720).
        var realSize = await FetchRealScreenResolutionAsync(cancellationToken).ConfigureAwait(false);
        _scaler.RealScreenResolution = realSize;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _client.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Clearing the resolution after disconnecting keeps a later session from reusing the old
        // viewport size.
        _scaler.RealScreenResolution = null;
    }

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        // The raw capture is in Playwright viewport pixels; scaling converts it to the VLM
        // coordinate space the model sees.
        var raw = await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return _scaler.ScaleScreenshot(raw);
    }

    public async Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default)
    {
        // Incoming x and y are VLM coordinates; the scaler maps them to viewport pixels before
        // Playwright moves the mouse. Clicks, scrolls and SetMousePositionAsync below take no
        // coordinates through the scaler, so they act at raw client positions.
        var (rx, ry) = await _scaler.ScaleCoordinatesAsync(x, y, true, true, cancellationToken).ConfigureAwait(false);
        await _client.MouseMoveAsync(rx, ry, durationMs, cancellationToken).ConfigureAwait(false);
    }

    public Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
        => _client.ClickAsync(button, count, cancellationToken);

    public Task MouseDownAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
        => _client.MouseDownAsync(button, cancellationToken);

    public Task MouseUpAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
        => _client.MouseUpAsync(button, cancellationToken);

    public Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
        => _client.MouseScrollAsync(dx, dy, cancellationToken);

    public Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
        => _client.GetMousePositionAsync(cancellationToken);

    /// <summary>
    /// Unlike MouseMoveAsync, these coordinates go straight to the client with no scaling.
    /// </summary>
    public Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
        => _client.SetMousePositionAsync(x, y, cancellationToken);

    public Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
        => _client.TypeAsync(text, typingSpeed, cancellationToken);

    public Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
        => _client.KeyDownAsync(key, modifiers, cancellationToken);

    public Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
        => _client.KeyUpAsync(key, modifiers, cancellationToken);

    public Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
        => _client.KeyTapAsync(key, modifiers, count, cancellationToken);

    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default)
        => _client.ListDisplaysAsync(cancellationToken);

    public Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
        => _client.GetActiveDisplayAsync(cancellationToken);

    public Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
        => _client.SetDisplayAsync(display, cancellationToken);

    public Task RunCommandAsync(string command, int timeoutMs = 30_000, CancellationToken cancellationToken = default)
        => _client.RunCommandAsync(command, timeoutMs, cancellationToken);

    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
        => _client.GetSystemInfoAsync(cancellationToken);

    public Task GotoAsync(string url, CancellationToken cancellationToken = default) => _client.GotoAsync(url, cancellationToken);

    public Task BackAsync(CancellationToken cancellationToken = default) => _client.BackAsync(cancellationToken);

    public Task ForwardAsync(CancellationToken cancellationToken = default) => _client.ForwardAsync(cancellationToken);

    public Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default) => _client.GetPageTitleAsync(cancellationToken);

    public Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default) => _client.GetPageUrlAsync(cancellationToken);

    /// <summary>Host directory the browser's downloads are saved into (see <see cref="WebPlaywrightClient.DownloadDirectory"/>).</summary>
    public string DownloadDirectory => _client.DownloadDirectory;

    /// <summary>Files downloaded so far by the client.</summary>
    public IReadOnlyList<string> DownloadedFiles => _client.DownloadedFiles;

    /// <inheritdoc cref="WebPlaywrightClient.WaitUntilDownloadsCompleteAsync"/>
    public Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(CancellationToken cancellationToken = default) => _client.WaitUntilDownloadsCompleteAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.GetOpenFileChooserAsync"/>
    public Task<WebFileChooser> GetOpenFileChooserAsync(CancellationToken cancellationToken = default) => _client.GetOpenFileChooserAsync(cancellationToken);

    /// <inheritdoc cref="WebPlaywrightClient.SetFileChooserFilesAsync"/>
    public Task SetFileChooserFilesAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) => _client.SetFileChooserFilesAsync(paths, cancellationToken);

    /// <summary>The currently open in-page JS dialog, if any.</summary>
    public WebDialog? OpenDialog => _client.OpenDialog;

    /// <inheritdoc cref="WebPlaywrightClient.AnswerDialogAsync"/>
    public Task AnswerDialogAsync(bool accept, string? promptText = null, CancellationToken cancellationToken = default) => _client.AnswerDialogAsync(accept, promptText, cancellationToken);

    /// <summary>
    /// Disposing the client ends the browser session; the scaler holds nothing that needs
    /// releasing.
    /// </summary>
    public ValueTask DisposeAsync() => _client.DisposeAsync();

    /// <summary>
    /// This reads straight from the client, not through ScreenshotAsync, so the size is the
    /// unscaled viewport size rather than the VLM size.
    /// </summary>
    private async Task<(int X, int Y)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        var screenshot = await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return (screenshot.Width, screenshot.Height);
    }
}
