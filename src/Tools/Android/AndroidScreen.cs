using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Android;

/// <summary>
/// The model-facing view of an <see cref="AndroidAdbClient"/>: screenshots are scaled for the model
/// and the model's coordinates scaled back to the device's pixels before they are sent.
/// </summary>
internal sealed class AndroidScreen
{
    private readonly AndroidAdbClient _client;
    private readonly CoordinateScaler _scaler;

    public AndroidScreen(AndroidAdbClient client, VlmCoordinateSpace coordinateSpace, IImageScaler imageScaler)
    {
        _client = client;
        // Both callbacks read _client, so it is assigned first. The real resolution comes from a
        // raw device screenshot, and the second callback yields a scaled one.
        _scaler = new CoordinateScaler(coordinateSpace, imageScaler, FetchRealScreenResolutionAsync,
            cancellationToken => ScreenshotAsync(cancellationToken));
    }

    /// <summary>The coordinate projection between the model-facing screenshot and the device screen.</summary>
    public ScreenProjection Projection => _scaler.Projection;

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) =>
        _scaler.ScaleScreenshot(await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false));

    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var (realX, realY) = await _scaler.ScaleCoordinatesAsync(x, y, true, true, cancellationToken).ConfigureAwait(false);
        await _client.TapAsync(realX, realY, cancellationToken).ConfigureAwait(false);
    }

    public async Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default)
    {
        // Each endpoint is scaled separately with the same flags as a tap, so a swipe lands where
        // the two taps would.
        var (realX1, realY1) = await _scaler.ScaleCoordinatesAsync(x1, y1, true, true, cancellationToken).ConfigureAwait(false);
        var (realX2, realY2) = await _scaler.ScaleCoordinatesAsync(x2, y2, true, true, cancellationToken).ConfigureAwait(false);
        await _client.SwipeAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken).ConfigureAwait(false);
    }

    public async Task DragAndDropAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default)
    {
        var (realX1, realY1) = await _scaler.ScaleCoordinatesAsync(x1, y1, true, true, cancellationToken).ConfigureAwait(false);
        var (realX2, realY2) = await _scaler.ScaleCoordinatesAsync(x2, y2, true, true, cancellationToken).ConfigureAwait(false);
        await _client.DragAndDropAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Text, keys and shell commands carry no coordinates, so these calls go straight to the client
    /// unscaled.
    /// </summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default) => _client.TypeAsync(text, cancellationToken);

    public Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default) => _client.KeyTapAsync(key, cancellationToken);

    public Task KeyCombinationAsync(IReadOnlyList<AndroidKey> keys, int durationInMs = 100, CancellationToken cancellationToken = default) =>
        _client.KeyCombinationAsync(keys, durationInMs, cancellationToken);

    public Task<string> ShellAsync(string command, CancellationToken cancellationToken = default) => _client.ShellAsync(command, cancellationToken);

    /// <summary>
    /// UI element positions come back as the client reports them, without scaling.
    /// </summary>
    public Task<UiElementCollection> GetUiElementsAsync(CancellationToken cancellationToken = default) => _client.GetUiElementsAsync(cancellationToken);

    /// <summary>
    /// This reads the client directly because ScreenshotAsync returns the scaled image, whose size
    /// is the model's and not the device's.
    /// </summary>
    private async Task<(int Width, int Height)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        var image = await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return (image.Width, image.Height);
    }
}
