using BridaVan.Imaging;

namespace BridaVan.Tools.Android;

/// <summary>
/// Android-specific agent OS operations (ADB shell, UI element inspection,
/// display and device selection).
/// </summary>
public interface IAndroidAgentOs : IAsyncDisposable
{
    /// <summary>Connects to the agent OS.</summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);
    /// <summary>Disconnects from the agent OS.</summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>Connects to the underlying ADB client.</summary>
    Task ConnectAdbClientAsync(CancellationToken cancellationToken = default);
    /// <summary>Captures a screenshot of the selected display.</summary>
    Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default);
    /// <summary>Types the given text.</summary>
    Task TypeAsync(string text, CancellationToken cancellationToken = default);
    /// <summary>Taps at the given coordinates.</summary>
    Task TapAsync(int x, int y, CancellationToken cancellationToken = default);
    /// <summary>Swipes from one point to another.</summary>
    Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default);
    /// <summary>Drags from one point and drops at another.</summary>
    Task DragAndDropAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default);
    /// <summary>Executes an ADB shell command on the selected device.</summary>
    Task<string?> ShellAsync(string command, CancellationToken cancellationToken = default);
    /// <summary>Presses a single Android key.</summary>
    Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default);
    /// <summary>Presses a key combination with a hold duration.</summary>
    Task KeyCombinationAsync(IReadOnlyList<AndroidKey> keys, int durationInMs = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Display selection; the index defaults to 0, the first listed display.
    /// </summary>
    Task SetDisplayByIndexAsync(int displayIndex = 0, CancellationToken cancellationToken = default);
    /// <summary>
    /// Selects the display by its numeric display id rather than its list position.
    /// </summary>
    Task SetDisplayByIdAsync(int displayId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Selects the display by its 64-bit unique id.
    /// </summary>
    Task SetDisplayByUniqueIdAsync(ulong displayUniqueId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Selects the display whose name matches the given string.
    /// </summary>
    Task SetDisplayByNameAsync(string displayName, CancellationToken cancellationToken = default); 
    /// <summary>
    /// Device selection; the index defaults to 0, the first connected device.
    /// </summary>
    Task SetDeviceByIndexAsync(int deviceIndex = 0, CancellationToken cancellationToken = default);
    /// <summary>
    /// Selects the device with the given ADB serial number.
    /// </summary>
    Task SetDeviceBySerialNumberAsync(string deviceSerialNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Switches to the given device for a limited scope; disposing the returned handle ends that
    /// selection.
    /// </summary>
    Task<IAsyncDisposable> TemporarySelectAsync(string deviceSerialNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists the displays of the selected device.
    /// </summary>
    Task<IReadOnlyList<AndroidDisplay>> GetConnectedDisplaysAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the serial numbers of all devices visible to ADB.
    /// </summary>
    Task<IReadOnlyList<string>> GetConnectedDevicesSerialNumbersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the selected device's serial number together with its selected display.
    /// </summary>
    Task<(string, AndroidDisplay)> GetSelectedDeviceInfosAsync(CancellationToken cancellationToken = default);
    /// <summary>Uploads a file to the connected device.</summary>
    Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default);

    /// <summary>Downloads a file from the connected device.</summary>
    Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads the UI element hierarchy of the selected device.
    /// </summary>
    Task<UiElementCollection> GetUiElementsAsync(CancellationToken cancellationToken = default);
}
