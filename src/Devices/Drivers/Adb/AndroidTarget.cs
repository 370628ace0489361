using BridaVan.Tools.Drivers.Base;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools.Android;

namespace BridaVan.Devices.Drivers.Adb;

/// <summary>
/// The Android device as a surface target: its display only, with the display's
/// own projection — the points it speaks are the device's pixels.
///
/// Every point-taking capability of the client is proxied onto the device.
/// </summary>
public sealed class AndroidTarget : ITarget, IScreenTarget<AndroidScreen>
{
    private readonly ScreenTarget<AndroidAdbClient, AndroidScreen> _screen;

    internal AndroidTarget(ScreenTarget<AndroidAdbClient, AndroidScreen> screen)
    {
        _screen = screen;
        // Re-raised with this wrapper as the sender, so subscribers see the AndroidTarget and not
        // the inner screen target.
        screen.Changed += _ => Changed?.Invoke(this);
    }

    public string Id => _screen.Id;

    public string Name => _screen.Name;

    public string Class => _screen.Class;

    public TargetState State => _screen.State;

    public event Action<ITarget>? Changed;

    internal void NotifyChanged() => _screen.NotifyChanged();

    public ScreenProjection? Projection => _screen.Projection;

    public IReadOnlyList<Capability> Capabilities => _screen.Capabilities;

    public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) =>
        _screen.BindAsync(vision, cancellationToken);

    AndroidScreen IScreenTarget<AndroidScreen>.Screen => _screen.Screen;

    // The device's display is what is observed and acted on; point coordinates
    // are the device's own frame. The proxies below add nothing of their own —
    // they pass through, so the device's own behaviour stays exactly what it is.

    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) =>
        _screen.Device().ScreenshotAsync(cancellationToken);

    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        _screen.Device().TypeAsync(text, cancellationToken);

    /// <summary>
    /// Coordinates are device pixels, not the scaled vision frame; a conversion must happen before
    /// this call.
    /// </summary>
    public Task TapAsync(int x, int y, CancellationToken cancellationToken = default) =>
        _screen.Device().TapAsync(x, y, cancellationToken);

    /// <summary>
    /// Durations are in milliseconds; the defaults give a one-second gesture for swipes and drags.
    /// </summary>
    public Task SwipeAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default) =>
        _screen.Device().SwipeAsync(x1, y1, x2, y2, durationInMs, cancellationToken);

    public Task DragAndDropAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default) =>
        _screen.Device().DragAndDropAsync(x1, y1, x2, y2, durationInMs, cancellationToken);

    /// <summary>
    /// Runs the command as given; the caller must quote or escape arguments for the device shell.
    /// </summary>
    public Task<string> ShellAsync(string command, CancellationToken cancellationToken = default) =>
        _screen.Device().ShellAsync(command, cancellationToken);

    public Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default) =>
        _screen.Device().KeyTapAsync(key, cancellationToken);

    /// <summary>
    /// Keys are pressed together for the given duration, 100 ms by default.
    /// </summary>
    public Task KeyCombinationAsync(
        IReadOnlyList<AndroidKey> keys,
        int durationInMs = 100,
        CancellationToken cancellationToken = default) =>
        _screen.Device().KeyCombinationAsync(keys, durationInMs, cancellationToken);

    /// <summary>
    /// Changing the selected display moves where later screenshots, taps and swipes are aimed.
    /// </summary>
    public Task SetDisplayByIndexAsync(int displayIndex = 0, CancellationToken cancellationToken = default) =>
        _screen.Device().SetDisplayByIndexAsync(displayIndex, cancellationToken);

    public Task SetDisplayByIdAsync(int displayId, CancellationToken cancellationToken = default) =>
        _screen.Device().SetDisplayByIdAsync(displayId, cancellationToken);

    public Task SetDisplayByUniqueIdAsync(
        ulong displayUniqueId,
        CancellationToken cancellationToken = default) =>
        _screen.Device().SetDisplayByUniqueIdAsync(displayUniqueId, cancellationToken);

    public Task SetDisplayByNameAsync(
        string displayName,
        CancellationToken cancellationToken = default) =>
        _screen.Device().SetDisplayByNameAsync(displayName, cancellationToken);

    public Task<IReadOnlyList<AndroidDisplay>> GetConnectedDisplaysAsync(
        CancellationToken cancellationToken = default) =>
        _screen.Device().GetConnectedDisplaysAsync(cancellationToken);

    public Task<(string DeviceSerial, AndroidDisplay Display)> GetSelectedDeviceInfosAsync(
        CancellationToken cancellationToken = default) =>
        _screen.Device().GetSelectedDeviceInfosAsync(cancellationToken);

    /// <summary>
    /// Paths are passed through unchanged: the local one is on this machine, the remote one on the
    /// device.
    /// </summary>
    public Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default) =>
        _screen.Device().PushAsync(localPath, remotePath, cancellationToken);

    public Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default) =>
        _screen.Device().PullAsync(remotePath, localPath, cancellationToken);

    /// <summary>
    /// Reads the device's current UI hierarchy, so the result goes stale once the screen changes.
    /// </summary>
    public Task<UiElementCollection> GetUiElementsAsync(CancellationToken cancellationToken = default) =>
        _screen.Device().GetUiElementsAsync(cancellationToken);
}
