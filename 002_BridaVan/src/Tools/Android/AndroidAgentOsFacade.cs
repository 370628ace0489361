using System.Collections.Generic;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Android;

/// <summary>
/// Mirrors <see cref="AgentOsFacade" /> in shape: keeps a <see cref="CoordinateScaler" /> in
/// sync with the connection (set on connect, cleared on disconnect, display/device selection
/// and temporary select end), scales inputs/outputs, and delegates connection/display/
/// device selection/file/shell operations directly. Inputs: scale image→real before
/// delegating; outputs: scale real→image.
/// </summary>
public sealed class AndroidAgentOsFacade : IAndroidAgentOs
{
    private readonly IAndroidAgentOs _agentOs;
    private readonly CoordinateScaler _scaler;

    public AndroidAgentOsFacade(
        IAndroidAgentOs agentOs,
        VlmCoordinateSpace coordinateSpace,
        IImageScaler imageScaler
    )
    {
        _agentOs = agentOs;
        _scaler = new CoordinateScaler(
            coordinateSpace,
            imageScaler,
            FetchRealScreenResolutionAsync,
            async cancellationToken =>
                await ScreenshotAsync(cancellationToken).ConfigureAwait(false)
        );
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // The real resolution is the size of a raw, unscaled screenshot. It must be read after
        // connecting, because no device is reachable before that.
        _scaler.RealScreenResolution = await FetchRealScreenResolutionAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _agentOs.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Cleared so that later scaling cannot use the size of a device that is no longer
        // connected.
        _scaler.RealScreenResolution = null;
    }

    public Task ConnectAdbClientAsync(CancellationToken cancellationToken = default) =>
        _agentOs.ConnectAdbClientAsync(cancellationToken);

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        // Only screenshots returned to the caller are resized into image space; the raw size is
        // kept for coordinate mapping.
        return _scaler.ScaleScreenshot(screenshot);
    }

    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // Converts model image coordinates to real screen pixels. For example, with a 1080x2400
        // screen shown as a 540x1200 image, (100, 200) becomes (200, 400).
        var (realX, realY) = await _scaler
            .ScaleCoordinatesAsync(x, y, true, true, cancellationToken)
            .ConfigureAwait(false);
        await _agentOs.TapAsync(realX, realY, cancellationToken).ConfigureAwait(false);
    }

    public async Task SwipeAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default
    )
    {
        // Both end points are scaled separately, but against the same resolution, so a swipe keeps
        // its direction and length in proportion.
        var (realX1, realY1) = await _scaler
            .ScaleCoordinatesAsync(x1, y1, true, true, cancellationToken)
            .ConfigureAwait(false);
        var (realX2, realY2) = await _scaler
            .ScaleCoordinatesAsync(x2, y2, true, true, cancellationToken)
            .ConfigureAwait(false);
        await _agentOs
            .SwipeAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DragAndDropAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default
    )
    {
        var (realX1, realY1) = await _scaler
            .ScaleCoordinatesAsync(x1, y1, true, true, cancellationToken)
            .ConfigureAwait(false);
        var (realX2, realY2) = await _scaler
            .ScaleCoordinatesAsync(x2, y2, true, true, cancellationToken)
            .ConfigureAwait(false);
        await _agentOs
            .DragAndDropAsync(realX1, realY1, realX2, realY2, durationInMs, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        _agentOs.TypeAsync(text, cancellationToken);

    public Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default) =>
        _agentOs.KeyTapAsync(key, cancellationToken);

    public Task KeyCombinationAsync(
        IReadOnlyList<AndroidKey> keys,
        int durationInMs = 100,
        CancellationToken cancellationToken = default
    ) => _agentOs.KeyCombinationAsync(keys, durationInMs, cancellationToken);

    public Task<string> ShellAsync(string command, CancellationToken cancellationToken = default) =>
        _agentOs.ShellAsync(command, cancellationToken);

    public Task<IReadOnlyList<AndroidDisplay>> GetConnectedDisplaysAsync(
        CancellationToken cancellationToken = default
    ) => _agentOs.GetConnectedDisplaysAsync(cancellationToken);

    public async Task SetDisplayByIndexAsync(
        int displayIndex = 0,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs.SetDisplayByIndexAsync(displayIndex, cancellationToken).ConfigureAwait(false);
        // Another display can have a different size, so the cached resolution is dropped. The
        // scaler then fetches it again on the next scaled call.
        _scaler.RealScreenResolution = null;
    }

    public async Task SetDisplayByIdAsync(
        int displayId,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs.SetDisplayByIdAsync(displayId, cancellationToken).ConfigureAwait(false);
        _scaler.RealScreenResolution = null;
    }

    public async Task SetDisplayByUniqueIdAsync(
        ulong displayUniqueId,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs.SetDisplayByUniqueIdAsync(displayUniqueId, cancellationToken).ConfigureAwait(false);
        _scaler.RealScreenResolution = null;
    }

    public async Task SetDisplayByNameAsync(
        string displayName,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs.SetDisplayByNameAsync(displayName, cancellationToken).ConfigureAwait(false);
        _scaler.RealScreenResolution = null;
    }

    public async Task SetDeviceByIndexAsync(
        int deviceIndex = 0,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs.SetDeviceByIndexAsync(deviceIndex, cancellationToken).ConfigureAwait(false);
        _scaler.RealScreenResolution = null;
    }

    public async Task SetDeviceBySerialNumberAsync(
        string deviceSerialNumber,
        CancellationToken cancellationToken = default
    )
    {
        await _agentOs
            .SetDeviceBySerialNumberAsync(deviceSerialNumber, cancellationToken)
            .ConfigureAwait(false);
        _scaler.RealScreenResolution = null;
    }

    public async Task<IAsyncDisposable> TemporarySelectAsync(
        string deviceSerialNumber,
        CancellationToken cancellationToken = default
    )
    {
        var inner = await _agentOs
            .TemporarySelectAsync(deviceSerialNumber, cancellationToken)
            .ConfigureAwait(false);
        // Clears the cache after the inner selection succeeds. If that selection throws, the
        // resolution of the current device stays valid.
        _scaler.RealScreenResolution = null;
        // The wrapper clears the cache again when the selection ends, because the previous device
        // may have a different size.
        return new TemporarySelection(this, inner);
    }

    public Task<IReadOnlyList<string>> GetConnectedDevicesSerialNumbersAsync(
        CancellationToken cancellationToken = default
    ) => _agentOs.GetConnectedDevicesSerialNumbersAsync(cancellationToken);

    public Task<(string SerialNumber, AndroidDisplay Display)> GetSelectedDeviceInfosAsync(
        CancellationToken cancellationToken = default
    ) => _agentOs.GetSelectedDeviceInfosAsync(cancellationToken);

    public Task PushAsync(
        string localPath,
        string remotePath,
        CancellationToken cancellationToken = default
    ) => _agentOs.PushAsync(localPath, remotePath, cancellationToken);

    public Task PullAsync(
        string remotePath,
        string localPath,
        CancellationToken cancellationToken = default
    ) => _agentOs.PullAsync(remotePath, localPath, cancellationToken);

    public async Task<UiElementCollection> GetUiElementsAsync(
        CancellationToken cancellationToken = default
    )
    {
        var elements = await _agentOs.GetUiElementsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var element in elements)
        {
            var center = element.Center;
            // Only elements that have a center are converted, and the conversion goes from real
            // coordinates to image coordinates. Elements without bounds are returned unchanged.
            if (center is (int x, int y))
            {
                element.SetCenter(
                    await _scaler
                        .ScaleCoordinatesAsync(x, y, false, true, cancellationToken)
                        .ConfigureAwait(false)
                );
            }
        }
        return elements;
    }

    public ValueTask DisposeAsync() => _agentOs.DisposeAsync();

    private async Task<(int Width, int Height)> FetchRealScreenResolutionAsync(
        CancellationToken cancellationToken
    )
    {
        // Uses the inner OS directly so the measured size is the real one and is never scaled.
        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return (screenshot.Width, screenshot.Height);
    }

    private sealed class TemporarySelection(
        AndroidAgentOsFacade facade,
        IAsyncDisposable inner
    ) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Restores the previous selection first, so any resolution fetched afterwards belongs
            // to the restored device.
            await inner.DisposeAsync().ConfigureAwait(false);
            facade._scaler.RealScreenResolution = null;
        }
    }
}
