using BridaVan.Tools.Drivers.Base;
using System.Runtime.CompilerServices;
using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools.Ios;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>
/// The iOS-simulator surface target: a window on the simulator the driver's companion drives.
/// </summary>
/// <remarks>
/// <para>
/// Every action is forwarded to the connected <see cref="IosIdbClient"/> — which already does the
/// real work (tap, swipe, type, key, accessibility probe). The target's added job is the surface
/// contract: its <see cref="State"/> trails the driver's connection, its screen is bound from the
/// run's model at setup, and a missing connection is a verdict naming what to do about it
/// rather than a failed socket write deep below.
/// </para>
/// <para>No <c>StaleConnectionException</c> handling, by design: on the Idb track the driver owns
/// the connection and an open run is its entitlement — the other Durability track. The boundary
/// this driver needs is the concrete <c>IosGrpcException</c>, handled per method inside
/// <see cref="IosIdbClient"/>.</para>
/// </remarks>
public sealed class IosTarget : ITarget, IScreenTarget<IosScreen>
{
    /// <summary>
    /// All identity, state and binding come from this shared screen target; each action reads the
    /// connected client from it at call time rather than holding one.
    /// </summary>
    private readonly ScreenTarget<IosIdbClient, IosScreen> _screen;

    /// <summary>
    /// Internal so only the driver creates the target, keeping one target per driver and its
    /// lifecycle owned by the driver.
    /// </summary>
    internal IosTarget(ScreenTarget<IosIdbClient, IosScreen> screen)
    {
        _screen = screen;
        // Re-raises the screen target's change with this wrapper as sender, so listeners see the
        // public target rather than the inner one.
        screen.Changed += _ => Changed?.Invoke(this);
    }

    // --- Presentation --------------------------------------------------

    /// <inheritdoc />
    public string Id => _screen.Id;

    /// <inheritdoc />
    public string Name => _screen.Name;

    /// <inheritdoc />
    public string Class => _screen.Class;

    /// <inheritdoc />
    public TargetState State => _screen.State;

    /// <inheritdoc />
    /// <remarks>The driver reports the connection coming up and going down here — the driver
    /// is the lifecycle owner, and a target can never release that resource.</remarks>
    public event Action<ITarget>? Changed;

    /// <summary>
    /// Called by the driver's Changed handler; the change then comes back out through the
    /// subscription set up in the constructor.
    /// </summary>
    internal void NotifyChanged() => _screen.NotifyChanged();

    // --- Screen and sense ----------------------------------------------

    /// <inheritdoc />
    public ScreenProjection? Projection => _screen.Projection;

    /// <inheritdoc />
    public IReadOnlyList<Capability> Capabilities => _screen.Capabilities;

    /// <inheritdoc />
    /// <remarks>The model is derived from THIS device's size — the vision of another device would
    /// answer wrong coordinates.</remarks>
    public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) =>
        _screen.BindAsync(vision, cancellationToken);

    /// <summary>The captured screen's sense; the run's specialist surface.</summary>
    IosScreen? IScreenTarget<IosScreen>.Screen => _screen.Screen;

    // --- Actions (the AgentOSControl pattern: the device does the work) -

    /// <summary>Captures the current screen as an image (idb Screenshot).</summary>
    public Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default) =>
        _screen.Device().ScreenshotAsync(cancellationToken);

    /// <summary>Taps one tap at (<paramref name="x"/>, <paramref name="y"/>) (idb Tap).</summary>
    public Task TapAsync(int x, int y, CancellationToken cancellationToken = default) =>
        _screen.Device().TapAsync(x, y, cancellationToken);

    /// <summary>Swipes from (<paramref name="x1"/>, <paramref name="y1"/>) to
    /// (<paramref name="x2"/>, <paramref name="y2"/>) over <paramref name="durationInMs"/>ms
    /// (idb Swipe).</summary>
    public Task SwipeAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default
    ) => _screen.Device().SwipeAsync(x1, y1, x2, y2, durationInMs, cancellationToken);

    /// <summary>Types <paramref name="text"/> into the focused input (idb Text).</summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        _screen.Device().TypeAsync(text, cancellationToken);

    /// <summary>Taps the device button <paramref name="button"/>.</summary>
    public Task ButtonTapAsync(IosButton button, CancellationToken cancellationToken = default) =>
        _screen.Device().ButtonTapAsync(button, cancellationToken);

    /// <summary>Taps the keyboard key with HID keycode <paramref name="keycode"/>.</summary>
    public Task KeyTapAsync(ulong keycode, CancellationToken cancellationToken = default) =>
        _screen.Device().KeyTapAsync(keycode, cancellationToken);

    /// <summary>Taps the HID keycodes in <paramref name="keycodes"/> in order.</summary>
    public Task KeySequenceAsync(
        IReadOnlyList<ulong> keycodes,
        CancellationToken cancellationToken = default
    ) => _screen.Device().KeySequenceAsync(keycodes, cancellationToken);

    /// <summary>Gets the screen <c>(width, height)</c> in pixels (idb TargetInfo).</summary>
    public Task<(int Width, int Height)> GetScreenSizeAsync(
        CancellationToken cancellationToken = default
    ) => _screen.Device().GetScreenSizeAsync(cancellationToken);

    /// <summary>Gets target information: device type and OS version (idb TargetInfo).</summary>
    public Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default) =>
        _screen.Device().GetTargetInfoAsync(cancellationToken);

    /// <summary>Dumps the raw accessibility description of the current screen as JSON.</summary>
    public Task<string> GetAccessibilityDescriptionAsync(
        CancellationToken cancellationToken = default
    ) => _screen.Device().GetAccessibilityDescriptionAsync(cancellationToken);

    /// <summary>Opens <paramref name="url"/> on the device (idb OpenUrl).</summary>
    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default) =>
        _screen.Device().OpenUrlAsync(url, cancellationToken);

    /// <summary>Sets the device's GPS location (idb Location).</summary>
    public Task SetLocationAsync(
        double latitude,
        double longitude,
        CancellationToken cancellationToken = default
    ) => _screen.Device().SetLocationAsync(latitude, longitude, cancellationToken);

    /// <summary>Launches <paramref name="bundleId"/> with <paramref name="args"/> (idb LaunchApp).</summary>
    public Task LaunchAppAsync(
        string bundleId,
        IReadOnlyList<string>? args = null,
        CancellationToken cancellationToken = default
    ) => _screen.Device().LaunchAppAsync(bundleId, args, cancellationToken);

    /// <summary>Terminates <paramref name="bundleId"/> (idb TerminateApp).</summary>
    public Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default) =>
        _screen.Device().TerminateAppAsync(bundleId, cancellationToken);

    /// <summary>Lists installed applications (idb ListApps).</summary>
    public Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(
        CancellationToken cancellationToken = default
    ) => _screen.Device().ListAppsAsync(cancellationToken);

    /// <summary>Installs the application at the local path <paramref name="localPath"/> (idb Install).</summary>
    public Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default) =>
        _screen.Device().InstallAppAsync(localPath, cancellationToken);

    /// <summary>Uninstalls <paramref name="bundleId"/> (idb Uninstall).</summary>
    public Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default) =>
        _screen.Device().UninstallAppAsync(bundleId, cancellationToken);

    /// <summary>Copies <paramref name="localPath"/> to <paramref name="remotePath"/> on the device (idb Push).</summary>
    public Task PushAsync(
        string localPath,
        string remotePath,
        CancellationToken cancellationToken = default
    ) => _screen.Device().PushAsync(localPath, remotePath, cancellationToken);

    /// <summary>Copies <paramref name="remotePath"/> on the device to <paramref name="localPath"/>
    /// (idb Pull).</summary>
    public Task PullAsync(
        string remotePath,
        string localPath,
        CancellationToken cancellationToken = default
    ) => _screen.Device().PullAsync(remotePath, localPath, cancellationToken);

    /// <summary>Brings the Simulator to the front (idb FocusSimulator).</summary>
    public Task FocusAsync(CancellationToken cancellationToken = default) =>
        _screen.Device().FocusAsync(cancellationToken);
}
