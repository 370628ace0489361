namespace BridaVan.Tools.Android;

/// <summary>
/// Thin abstraction over the native ADB connection used by the Android
/// operating-system layer. All methods are asynchronous and honor cooperative
/// cancellation.
/// </summary>
internal interface IAdbBridge : IDisposable
{
    /// <summary>
    /// Ensures the bridge is connected to the ADB layer. Idempotent.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the serial numbers of all connected devices.
    /// </summary>
    Task<IReadOnlyList<string>> GetDeviceSerialNumbersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes <paramref name="command"/> on the device identified by
    /// <paramref name="serialNumber"/>. Returns the captured output, or
    /// <c>null</c> when the command produced no output.
    /// </summary>
    Task<string?> ShellAsync(string serialNumber, string command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes <paramref name="command"/> on the device identified by
    /// <paramref name="serialNumber"/> and returns the raw stdout bytes (no text
    /// decoding), suitable for binary payloads such as device screenshots.
    /// </summary>
    Task<byte[]> ShellBinaryAsync(string serialNumber, string command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a single file from the host filesystem to the device identified by
    /// <paramref name="serialNumber"/>, writing it to <paramref name="remotePath"/>.
    /// </summary>
    Task PushAsync(string serialNumber, string localPath, string remotePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a single file from the device identified by <paramref name="serialNumber"/>
    /// (<paramref name="remotePath"/>) to the host filesystem (<paramref name="localPath"/>).
    /// </summary>
    Task PullAsync(string serialNumber, string remotePath, string localPath, CancellationToken cancellationToken = default);
}
