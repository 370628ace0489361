using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Coordinate-converting wrapper over <see cref="IIosAgentOs" /> — the adapter between
/// the SDK layers that work in the model's coordinate space and the raw
/// <see cref="IIosAgentOs" />, which works in device pixels. Screenshots are scaled
/// through <see cref="CoordinateScaler" /> and coordinates are converted back to the
/// device at tap/swipe time. Pass-through operations are forwarded unchanged.
/// </summary>
public sealed class IosAgentOsFacade : IIosAgentOs
{
    private readonly IIosAgentOs _agentOs;
    private readonly CoordinateScaler _scaler;

    public IosAgentOsFacade(
        IIosAgentOs agentOs,
        VlmCoordinateSpace coordinateSpace,
        IImageScaler imageScaler)
    {
        _agentOs = agentOs;
        // The scaler gets a resolution fetcher and a warm-up step that takes a scaled screenshot,
        // so it can obtain a resolution or prime itself when none is set yet.
        _scaler = new CoordinateScaler(
            coordinateSpace,
            imageScaler,
            FetchRealScreenResolutionAsync,
            warmUpAsync: async cancellationToken =>
            {
                await ScreenshotAsync(cancellationToken).ConfigureAwait(false);
            });
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // The resolution is taken after connecting, because the inner instance cannot take a
        // screenshot until it is connected.
        _scaler.RealScreenResolution = await FetchRealScreenResolutionAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Clearing the resolution makes a later reconnect measure the screen again rather than
        // reuse the old device's size.
        _scaler.RealScreenResolution = null;
    }

    /// <inheritdoc />
    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var realScreenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        // Callers get the image in the model's coordinate space, so the coordinates they send back
        // are in that same space.
        return _scaler.ScaleScreenshot(realScreenshot);
    }

    /// <inheritdoc />
    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // Model coordinates are converted to device pixels with the Y axis inverted and clamped to
        // the screen bounds before the inner instance converts pixels to points.
        var (realX, realY) = await _scaler.ScaleCoordinatesAsync(
            x, y,
            invertYAxis: true,
            clampToScreenMax: true,
            cancellationToken).ConfigureAwait(false);
        await _agentOs.TapAsync(realX, realY, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default)
    {
        // Each end point is converted separately with the same options, so both ends of a swipe
        // stay within the screen.
        var (realX1, realY1) = await _scaler.ScaleCoordinatesAsync(
            x1, y1,
            invertYAxis: true,
            clampToScreenMax: true,
            cancellationToken).ConfigureAwait(false);
        var (realX2, realY2) = await _scaler.ScaleCoordinatesAsync(
            x2, y2,
            invertYAxis: true,
            clampToScreenMax: true,
            cancellationToken).ConfigureAwait(false);
        await _agentOs.SwipeAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        _agentOs.TypeAsync(text, cancellationToken);

    /// <inheritdoc />
    public Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default) =>
        _agentOs.ButtonTapAsync(button, cancellationToken);

    /// <inheritdoc />
    public Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default) =>
        _agentOs.KeyTapAsync(keycode, cancellationToken);

    /// <inheritdoc />
    public Task KeySequenceAsync(IReadOnlyList<ulong> keycodes, CancellationToken cancellationToken = default) =>
        _agentOs.KeySequenceAsync(keycodes, cancellationToken);

    /// <inheritdoc />
    public Task<(int Width, int Height)> GetScreenSizeAsync(CancellationToken cancellationToken = default) =>
        _agentOs.GetScreenSizeAsync(cancellationToken);

    /// <inheritdoc />
    public Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default) =>
        _agentOs.GetTargetInfoAsync(cancellationToken);

    /// <inheritdoc />
    public Task<string> GetAccessibilityDescriptionAsync(CancellationToken cancellationToken = default) =>
        _agentOs.GetAccessibilityDescriptionAsync(cancellationToken);

    /// <inheritdoc />
    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default) =>
        _agentOs.OpenUrlAsync(url, cancellationToken);

    /// <inheritdoc />
    public Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default) =>
        _agentOs.SetLocationAsync(latitude, longitude, cancellationToken);

    /// <inheritdoc />
    public Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default) =>
        _agentOs.LaunchAppAsync(bundleId, args, cancellationToken);

    /// <inheritdoc />
    public Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default) =>
        _agentOs.TerminateAppAsync(bundleId, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default) =>
        _agentOs.ListAppsAsync(cancellationToken);

    /// <inheritdoc />
    public Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default) =>
        _agentOs.InstallAppAsync(localPath, cancellationToken);

    /// <inheritdoc />
    public Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default) =>
        _agentOs.UninstallAppAsync(bundleId, cancellationToken);

    /// <inheritdoc />
    public Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default) =>
        _agentOs.PushAsync(localPath, remotePath, cancellationToken);

    /// <inheritdoc />
    public Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default) =>
        _agentOs.PullAsync(remotePath, localPath, cancellationToken);

    /// <inheritdoc />
    public Task FocusAsync(CancellationToken cancellationToken = default) => _agentOs.FocusAsync(cancellationToken);

    /// <inheritdoc />
    /// <remarks>Disposes the wrapped <see cref="IIosAgentOs" />.</remarks>
    public ValueTask DisposeAsync() => _agentOs.DisposeAsync();

    // ==================== helpers ====================

    private async Task<(int Width, int Height)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        // Reads the real resolution from the dimensions of an unscaled device screenshot.
        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        // The inner instance returns the raw device screenshot, so its size is the device's pixel
        // resolution; the facade's own ScreenshotAsync would return the scaled size instead.
        return (screenshot.Width, screenshot.Height);
    }

}
