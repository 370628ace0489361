using BridaVan.Interop.Idb;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Thin abstraction over the native Idb connection used by the iOS operating-system layer.
/// All methods are asynchronous and honor cooperative cancellation.
/// </summary>
internal interface IIdbBridge : IDisposable
{
    /// <summary>
    /// Ensures the bridge is connected to the Idb layer. Idempotent.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Describes the active iOS target/simulator.
    /// </summary>
    Task<IosTargetInfo> DescribeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Captures a screenshot of the active target.
    /// </summary>
    /// <returns>
    /// A tuple whose first element is the screenshot bytes and second element is the
    /// idb-reported MIME type (e.g. "image/jpeg" or "image/png").
    /// </returns>
    Task<(byte[] ImageData, string MimeType)> ScreenshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a sequence of Human Interface Device events (taps, swipes, key presses, ...)
    /// to the active target.
    /// </summary>
    Task SendHidEventsAsync(IReadOnlyList<HIDEvent> events, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the accessibility tree of the active target as a JSON string.
    /// </summary>
    Task<string> AccessibilityInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the given URL on the active target (e.g. deep links, "https://..." or a
    /// app-specific scheme).
    /// </summary>
    Task OpenUrlAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the simulated geographic location of the active target, expressed as a
    /// decimal latitude/longitude pair.
    /// </summary>
    /// <param name="latitude">The latitude in decimal degrees (-90 to 90).</param>
    /// <param name="longitude">The longitude in decimal degrees (-180 to 180).</param>
    Task SetLocationAsync(double latitude, double longitude, CancellationToken cancellationToken = default);

    /// <summary>
    /// Launches the app identified by <paramref name="bundleId"/>, optionally passing
    /// launch arguments to it.
    /// </summary>
    Task LaunchAppAsync(string bundleId, IReadOnlyList<string>? args = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminates the app identified by <paramref name="bundleId"/>.
    /// </summary>
    Task TerminateAppAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the apps installed on the active target.
    /// </summary>
    Task<IReadOnlyList<IosAppInfo>> ListAppsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs the app package at <paramref name="localPath"/> on the active target.
    /// </summary>
    Task InstallAppAsync(string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uninstalls the app identified by <paramref name="bundleId"/> from the active
    /// target.
    /// </summary>
    Task UninstallAppAsync(string bundleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads the file or directory at <paramref name="localPath"/> to the active
    /// target at <paramref name="remotePath"/>.
    /// </summary>
    Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the file or directory at <paramref name="remotePath"/> from the active
    /// target to the host filesystem at <paramref name="localPath"/>.
    /// </summary>
    Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Focuses/launches the Simulator application on the host.
    /// </summary>
    Task FocusAsync(CancellationToken cancellationToken = default);
}
