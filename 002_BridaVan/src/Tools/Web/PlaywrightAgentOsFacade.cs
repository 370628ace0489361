using BridaVan.Models;

namespace BridaVan.Tools.Web;

/// <summary>
/// Decorates an <see cref="IWebAgentOs"/> with VLM-aware coordinate scaling.
/// Coordinates supplied by the model in the VLM coordinate space
/// are rescaled to the browser's real screenshot resolution before being passed to the inner
/// agent OS, and output screenshots returned by the inner agent OS are downscaled back into the
/// VLM coordinate space.
/// </summary>
public sealed class PlaywrightAgentOsFacade : IWebAgentOs
{
    private readonly IWebAgentOs _agentOs;
    private readonly BridaVan.Tools.Computer.CoordinateScaler _scaler;

    /// <param name="agentOs">The decorated agent OS instance.</param>
    /// <param name="coordinateSpace">The VLM coordinate space to scale to/from (e.g.
    /// <see cref="VlmCoordinateSpace.Normalized"/>).</param>
    /// <param name="imageScaler">Converts real screenshots into the configured coordinate space.</param>
    public PlaywrightAgentOsFacade(
        IWebAgentOs agentOs,
        VlmCoordinateSpace coordinateSpace,
        IImageScaler imageScaler)
    {
        _agentOs = agentOs;
        // The screenshot delegate goes through this facade's ScreenshotAsync, so screenshots the
        // scaler requests come back already downscaled into the VLM space, while
        // FetchRealScreenResolutionAsync reads the inner agent OS directly for unscaled
        // dimensions.
        _scaler = new BridaVan.Tools.Computer.CoordinateScaler(
            coordinateSpace,
            imageScaler,
            FetchRealScreenResolutionAsync,
            async cancellationToken => await ScreenshotAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Connect must finish before the resolution is measured, because the measurement takes a
        // real screenshot through the inner agent OS and needs a live browser.
        _scaler.RealScreenResolution = await FetchRealScreenResolutionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Clearing the cached resolution after disconnect keeps a later session from scaling with
        // the size of a previous browser.
        _scaler.RealScreenResolution = null;
    }

    /// <inheritdoc />
    public async Task<global::BridaVan.Imaging.ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        // The inner screenshot is at real resolution; scaling it here keeps the image the model
        // sees in the same space as the coordinates it sends back.
        return _scaler.ScaleScreenshot(screenshot);
    }

    /// <inheritdoc />
    public async Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default)
    {
        // Only the move and SetMousePositionAsync are rescaled; clicks, button presses and scrolls
        // pass through unchanged and act at wherever the pointer was left.
        var (realX, realY) = await _scaler.ScaleCoordinatesAsync(x, y, isAbsoluteCoordinate: true, shouldScreenshot: true, cancellationToken).ConfigureAwait(false);
        await _agentOs.MouseMoveAsync(realX, realY, durationMs, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ClickAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
        => _agentOs.ClickAsync(button, count, cancellationToken);

    /// <inheritdoc />
    public Task MouseDownAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, CancellationToken cancellationToken = default)
        => _agentOs.MouseDownAsync(button, cancellationToken);

    /// <inheritdoc />
    public Task MouseUpAsync(BridaVan.Tools.Computer.MouseButton button = BridaVan.Tools.Computer.MouseButton.Left, CancellationToken cancellationToken = default)
        => _agentOs.MouseUpAsync(button, cancellationToken);

    /// <inheritdoc />
    public Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
        => _agentOs.MouseScrollAsync(dx, dy, cancellationToken);

    /// <inheritdoc />
    public Task<BridaVan.Tools.Computer.Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetMousePositionAsync(cancellationToken);

    /// <inheritdoc />
    public async Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var (realX, realY) = await _scaler.ScaleCoordinatesAsync(x, y, isAbsoluteCoordinate: true, shouldScreenshot: true, cancellationToken).ConfigureAwait(false);
        await _agentOs.SetMousePositionAsync(realX, realY, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
        => _agentOs.TypeAsync(text, typingSpeed, cancellationToken);

    /// <inheritdoc />
    public Task KeyDownAsync(BridaVan.Tools.Computer.Key key, BridaVan.Tools.Computer.ModifierKeys modifiers = BridaVan.Tools.Computer.ModifierKeys.None, CancellationToken cancellationToken = default)
        => _agentOs.KeyDownAsync(key, modifiers, cancellationToken);

    /// <inheritdoc />
    public Task KeyUpAsync(BridaVan.Tools.Computer.Key key, BridaVan.Tools.Computer.ModifierKeys modifiers = BridaVan.Tools.Computer.ModifierKeys.None, CancellationToken cancellationToken = default)
        => _agentOs.KeyUpAsync(key, modifiers, cancellationToken);

    /// <inheritdoc />
    public Task KeyTapAsync(BridaVan.Tools.Computer.Key key, BridaVan.Tools.Computer.ModifierKeys modifiers = BridaVan.Tools.Computer.ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
        => _agentOs.KeyTapAsync(key, modifiers, count, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<BridaVan.Tools.Computer.DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default)
        => _agentOs.ListDisplaysAsync(cancellationToken);

    /// <inheritdoc />
    public Task<BridaVan.Tools.Computer.DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetActiveDisplayAsync(cancellationToken);

    /// <inheritdoc />
    public Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
        => _agentOs.SetDisplayAsync(display, cancellationToken);

    /// <inheritdoc />
    public Task RunCommandAsync(string command, int timeoutMs = 30_000, CancellationToken cancellationToken = default)
        => _agentOs.RunCommandAsync(command, timeoutMs, cancellationToken);

    /// <inheritdoc />
    public Task<BridaVan.Tools.Computer.SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetSystemInfoAsync(cancellationToken);

    /// <inheritdoc />
    public Task GotoAsync(string url, CancellationToken cancellationToken = default)
        => _agentOs.GotoAsync(url, cancellationToken);

    /// <inheritdoc />
    public Task BackAsync(CancellationToken cancellationToken = default)
        => _agentOs.BackAsync(cancellationToken);

    /// <inheritdoc />
    public Task ForwardAsync(CancellationToken cancellationToken = default)
        => _agentOs.ForwardAsync(cancellationToken);

    /// <inheritdoc />
    public Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetPageTitleAsync(cancellationToken);

    /// <inheritdoc />
    public Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetPageUrlAsync(cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ReadPageAsync(WebPageContent content, WebElementScope? scope = null, CancellationToken cancellationToken = default)
        => _agentOs.ReadPageAsync(content, scope, cancellationToken);

    /// <inheritdoc />
    public string DownloadDirectory => _agentOs.DownloadDirectory;

    /// <inheritdoc />
    public IReadOnlyList<string> DownloadedFiles => _agentOs.DownloadedFiles;

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(CancellationToken cancellationToken = default)
        => _agentOs.WaitUntilDownloadsCompleteAsync(cancellationToken);

    /// <inheritdoc />
    public Task<WebFileChooser> GetOpenFileChooserAsync(CancellationToken cancellationToken = default)
        => _agentOs.GetOpenFileChooserAsync(cancellationToken);

    /// <inheritdoc />
    public Task SetFileChooserFilesAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
        => _agentOs.SetFileChooserFilesAsync(paths, cancellationToken);

    /// <inheritdoc />
    public WebDialog? OpenDialog => _agentOs.OpenDialog;

    /// <inheritdoc />
    public Task AnswerDialogAsync(bool accept, string? promptText = null, CancellationToken cancellationToken = default)
        => _agentOs.AnswerDialogAsync(accept, promptText, cancellationToken);

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _agentOs.DisposeAsync();

    /// <summary>
    /// Reports the browser's real resolution as the width and height of an unscaled screenshot, so
    /// each call costs one full screenshot.
    /// </summary>
    private async Task<(int Width, int Height)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        // This calls the inner agent OS rather than ScreenshotAsync on the facade, since the
        // facade's version returns the downscaled image and would report the VLM size instead of
        // the real one.
        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return (screenshot.Width, screenshot.Height);
    }
}
