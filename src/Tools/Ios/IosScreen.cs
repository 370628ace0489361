using System.Collections.Concurrent;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Tools.Computer;
using BridaVan.Surface;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Programmatic facade over an <see cref="IosIdbClient"/> session
/// (launch/screenshot/tap/swipe/type, key and button input, URL/location,
/// apps, files and accessibility description) for automation flows.
/// </summary>
internal sealed class IosScreen
{
    private readonly IosIdbClient _client;
    private readonly CoordinateScaler _scaler;

    public IosScreen(IosIdbClient client, VlmCoordinateSpace coordinateSpace, IImageScaler imageScaler)
    {
        _client = client;
        // The scaler gets two sources: the raw device resolution, and screenshots already passed
        // through ScaleScreenshot.
        _scaler = new CoordinateScaler(
            coordinateSpace,
            imageScaler,
            FetchRealScreenResolutionAsync,
            cancellationToken => ScreenshotAsync(cancellationToken)
        );
    }

    public ScreenProjection Projection => _scaler.Projection;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Caches the device pixel size so tap and swipe coordinates can be mapped right after
        // connecting.
        _scaler.RealScreenResolution = await FetchRealScreenResolutionAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _client.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Cleared so a later connection to a different target does not reuse a stale resolution.
        _scaler.RealScreenResolution = null;
    }

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var image = await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        // Callers get the image in the scaled coordinate space, and TapAsync and SwipeAsync expect
        // coordinates in that same space.
        return _scaler.ScaleScreenshot(image);
    }

    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // Maps a point from the scaled screenshot space into device pixels before it reaches the
        // client.
        var (realX, realY) = await _scaler.ScaleCoordinatesAsync(x, y, true, true, cancellationToken).ConfigureAwait(false);
        await _client.TapAsync(realX, realY, cancellationToken).ConfigureAwait(false);
    }

    public async Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default)
    {
        // Each endpoint is mapped on its own, and the duration is passed through unchanged.
        var (realX1, realY1) = await _scaler.ScaleCoordinatesAsync(x1, y1, true, true, cancellationToken).ConfigureAwait(false);
        var (realX2, realY2) = await _scaler.ScaleCoordinatesAsync(x2, y2, true, true, cancellationToken).ConfigureAwait(false);
        await _client.SwipeAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Text, key and button input carry no coordinates, so they bypass the scaler.
    /// </summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default)
        => _client.TypeAsync(text, cancellationToken);

    public Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default)
        => _client.ButtonTapAsync(button, cancellationToken);

    public Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default)
        => _client.KeyTapAsync(keycode, cancellationToken);

    public Task KeySequenceAsync(IReadOnlyList<ulong> keycodes, CancellationToken cancellationToken = default)
        => _client.KeySequenceAsync(keycodes, cancellationToken);

    /// <summary>
    /// This is the client's value as is, not the scaled screenshot space, so it must not be mixed
    /// with tap coordinates.
    /// </summary>
    public Task<(int Width, int Height)> GetScreenSizeAsync(CancellationToken cancellationToken = default)
        => _client.GetScreenSizeAsync(cancellationToken);

    public Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default)
        => _client.GetTargetInfoAsync(cancellationToken);

    public Task<string> GetAccessibilityDescriptionAsync(CancellationToken cancellationToken = default)
        => _client.GetAccessibilityDescriptionAsync(cancellationToken);

    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
        => _client.OpenUrlAsync(url, cancellationToken);

    public Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default)
        => _client.SetLocationAsync(latitude, longitude, cancellationToken);

    public Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default)
        => _client.LaunchAppAsync(bundleId, args, cancellationToken);

    public Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default)
        => _client.TerminateAppAsync(bundleId, cancellationToken);

    public Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default)
        => _client.ListAppsAsync(cancellationToken);

    public Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default)
        => _client.InstallAppAsync(localPath, cancellationToken);

    public Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default)
        => _client.UninstallAppAsync(bundleId, cancellationToken);

    public Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
        => _client.PushAsync(localPath, remotePath, cancellationToken);

    public Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
        => _client.PullAsync(remotePath, localPath, cancellationToken);

    public Task FocusAsync(CancellationToken cancellationToken = default)
        => _client.FocusAsync(cancellationToken);

    public ValueTask DisposeAsync()
        => _client.DisposeAsync();

    /// <summary>
    /// Uses the client screenshot directly, because ScreenshotAsync would report the scaled size.
    /// This costs one full screenshot per call.
    /// </summary>
    private async Task<(int Width, int Height)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        var image = await _client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return (image.Width, image.Height);
    }
}
