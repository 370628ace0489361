using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;

namespace BridaVan.Tools.Computer;

/// <summary>
/// One Agent OS target computer. It owns the <see cref="AgentOSClient"/> it talks through, the
/// model-facing image/coordinate scaling, and the real screen resolution coordinates are scaled to.
/// </summary>
internal sealed class ComputerScreen
{
    private readonly IImageScaler _imageScaler;
    private readonly CoordinateScaler _scaler;

    public ComputerScreen(AgentOSClient client, ModelVision vision, string computerId)
    {
        Client = client;
        ComputerId = computerId;
        _imageScaler = vision.ImageScaler;
        // The scaler fetches the real resolution and screenshots lazily through these callbacks.
        // The screenshot callback goes through ScreenshotAsync, so its result is already passed
        // through the scaler.
        _scaler = new CoordinateScaler(
            vision.Coordinates,
            vision.ImageScaler,
            FetchRealScreenResolutionAsync,
            async ct => await ScreenshotAsync(ct).ConfigureAwait(false));
    }

    public AgentOSClient Client { get; }
    public string ComputerId { get; }

    /// <summary>The coordinate projection between the model-facing screenshot and the real screen.</summary>
    public ScreenProjection Projection => _scaler.Projection;

    /// <summary>A screenshot of the active display, passed through the coordinate scaler.</summary>
    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        // Raw device pixels; ScaleScreenshot turns them into the model-facing image.
        var screenshot = await Client.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        return _scaler.ScaleScreenshot(screenshot);
    }

    /// <summary>Scale an image for the model without refreshing anything.</summary>
    public ImageData ScaleImageForModel(ImageData image) => _imageScaler.Scale(image);

    /// <summary>Translate a model-facing coordinate to the real screen one.</summary>
    public Task<(int, int)> ScalePointToRealScreenAsync(double x, double y, bool checkCoordinatesInBounds = true, CancellationToken cancellationToken = default)
        => _scaler.ScaleCoordinatesAsync(x, y, true, checkCoordinatesInBounds, cancellationToken);

    /// <summary>
    /// x and y are model-facing coordinates. They are converted and bounds-checked before the move.
    /// </summary>
    public async Task MouseMoveAsync(int x, int y, int durationMs = 500, CancellationToken cancellationToken = default)
    {
        // true means the model-to-real direction, the same flag ScalePointToRealScreenAsync
        // passes.
        var (sx, sy) = await _scaler.ScaleCoordinatesAsync(x, y, true, true, cancellationToken).ConfigureAwait(false);
        await Client.MouseMoveAsync(sx, sy, durationMs, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Point> GetMousePositionAsync(CancellationToken cancellationToken = default)
    {
        var point = await Client.GetMousePositionAsync(cancellationToken).ConfigureAwait(false);
        // false reverses the direction. The device reports real pixels, so the caller gets the
        // position in model-facing coordinates.
        var (sx, sy) = await _scaler.ScaleCoordinatesAsync(point.X, point.Y, false, true, cancellationToken).ConfigureAwait(false);
        return new Point(sx, sy);
    }

    public async Task SetMousePositionAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        var (sx, sy) = await _scaler.ScaleCoordinatesAsync(x, y, true, true, cancellationToken).ConfigureAwait(false);
        await Client.SetMousePositionAsync(sx, sy, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetDisplayAsync(int display = 1, CancellationToken cancellationToken = default)
    {
        await Client.SetDisplayAsync(display, cancellationToken).ConfigureAwait(false);
        // Cleared only after the switch succeeds, so the next scale refetches the new display's
        // size. If the client call throws, the old resolution stays cached.
        _scaler.RealScreenResolution = null;
    }

    /// <summary>
    /// Click, button and key calls carry no coordinates, so they go to the client unscaled.
    /// </summary>
    public Task ClickAsync(MouseButton button = MouseButton.Left, int count = 1, CancellationToken cancellationToken = default)
        => Client.ClickAsync(button, count, cancellationToken);

    public Task MouseDownAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
        => Client.MouseDownAsync(button, cancellationToken);

    public Task MouseUpAsync(MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
        => Client.MouseUpAsync(button, cancellationToken);

    /// <summary>
    /// dx and dy are scroll amounts, not positions, and are passed through without coordinate
    /// scaling.
    /// </summary>
    public Task MouseScrollAsync(int dx, int dy, CancellationToken cancellationToken = default)
        => Client.MouseScrollAsync(dx, dy, cancellationToken);

    public Task TypeAsync(string text, int typingSpeed = 50, CancellationToken cancellationToken = default)
        => Client.TypeAsync(text, typingSpeed, cancellationToken);

    public Task KeyDownAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
        => Client.KeyDownAsync(key, modifiers, cancellationToken);

    public Task KeyUpAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, CancellationToken cancellationToken = default)
        => Client.KeyUpAsync(key, modifiers, cancellationToken);

    public Task KeyTapAsync(Key key, ModifierKeys modifiers = ModifierKeys.None, int count = 1, CancellationToken cancellationToken = default)
        => Client.KeyTapAsync(key, modifiers, count, cancellationToken);

    public Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken cancellationToken = default)
        => Client.ListDisplaysAsync(cancellationToken);

    public Task<DisplayInfo> GetActiveDisplayAsync(CancellationToken cancellationToken = default)
        => Client.GetActiveDisplayAsync(cancellationToken);

    public Task<IReadOnlyList<WindowInfo>> ListWindowsAsync(CancellationToken cancellationToken = default)
        => Client.ListWindowsAsync(cancellationToken);

    public Task<int> SetActiveWindowAsync(long processId, long windowId, CancellationToken cancellationToken = default)
        => Client.SetActiveWindowAsync(processId, windowId, cancellationToken);

    public Task<SystemInfo> GetSystemInfoAsync(CancellationToken cancellationToken = default)
        => Client.GetSystemInfoAsync(cancellationToken);

    /// <summary>
    /// The real resolution is always the active display's width and height, so it follows whatever
    /// SetDisplayAsync last selected.
    /// </summary>
    private async Task<(int, int)> FetchRealScreenResolutionAsync(CancellationToken cancellationToken)
    {
        var display = await Client.GetActiveDisplayAsync(cancellationToken).ConfigureAwait(false);
        return (display.Width, display.Height);
    }
}

/// <summary>
/// Width and Height are the real pixel size that model coordinates are scaled to when this display
/// is active.
/// </summary>
public sealed record DisplayInfo(
    int Id,
    string Name,
    int Width,
    int Height
);
