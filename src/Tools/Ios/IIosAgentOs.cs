using BridaVan.Imaging;

namespace BridaVan.Tools.Ios;

/// <summary>
/// iOS-specific agent OS operations.
/// </summary>
public interface IIosAgentOs : IAsyncDisposable
{
    /// <summary>
    /// Connects to the agent OS.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnects from the agent OS.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Captures a screenshot of the target.
    /// </summary>
    Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Taps at the given coordinates.
    /// </summary>
    Task TapAsync(int x, int y, CancellationToken cancellationToken = default);

    /// <summary>
    /// Swipes from one point to another.
    /// </summary>
    Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default);

    /// <summary>
    /// Types the given text.
    /// </summary>
    Task TypeAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Taps a simulated hardware button.
    /// </summary>
    Task ButtonTapAsync(
        IosButton button,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Presses a key by its keycode.
    /// </summary>
    Task KeyTapAsync(
        ulong keycode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Presses a sequence of keys in order.
    /// </summary>
    Task KeySequenceAsync(
        IReadOnlyList<ulong> keycodes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the screen size of the target as width and height.
    /// </summary>
    Task<(int Width, int Height)> GetScreenSizeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns information about the currently active iOS target.
    /// </summary>
    Task<IosTargetInfo> GetTargetInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a textual description of the accessibility tree.
    /// </summary>
    Task<string> GetAccessibilityDescriptionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a URL on the target (e.g. deep links).
    /// </summary>
    Task OpenUrlAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the simulated location of the target.
    /// </summary>
    Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default);

    /// <summary>
    /// Launches an app by bundle identifier.
    /// </summary>
    Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminates an app by bundle identifier.
    /// </summary>
    Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the apps installed on the target.
    /// </summary>
    Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs an app package that is already present on the host.
    /// </summary>
    Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uninstalls an app by bundle identifier.
    /// </summary>
    Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a local file to the connected iPhone.
    /// </summary>
    Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a file from the connected iPhone to the local file system.
    /// </summary>
    Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Focuses the iOS target (e.g. the Simulator application).
    /// </summary>
    Task FocusAsync(CancellationToken cancellationToken = default);
}
