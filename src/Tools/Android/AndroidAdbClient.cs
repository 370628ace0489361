using System.Globalization;
using System.Text.RegularExpressions;
using BridaVan.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.Android;

/// <summary>
/// One Android device (real or emulator) driven through the adb server: its display, input
/// (<c>input tap/swipe/text/keyevent</c>), screenshots (<c>screencap</c>), shell, file transfer and
/// UI hierarchy (<c>uiautomator dump</c>). Connecting selects the device by serial (or the first
/// connected one), its first display, and waits for the boot to complete.
/// </summary>
public sealed partial class AndroidAdbClient : IAsyncDisposable
{
    private const string UiAutomatorDumpPath = "/data/local/tmp/bridavan_window_dump.xml";
    private static readonly TimeSpan BootTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BootPollInterval = TimeSpan.FromSeconds(1);

    private readonly IAdbBridge _bridge;
    private readonly string? _deviceSerialNumber;
    private readonly ILogger _logger;
    private bool _clientConnected;
    private string? _selectedDeviceSerial;
    private AndroidDisplay? _selectedDisplay;

    public AndroidAdbClient(string? deviceSerialNumber = null, ILogger? logger = null)
        : this(new AdbClientBridge(), deviceSerialNumber, logger)
    {
    }

    /// <summary>
    /// The client owns the bridge it is given: DisposeAsync disposes it, including one passed in
    /// here.
    /// </summary>
    internal AndroidAdbClient(IAdbBridge bridge, string? deviceSerialNumber = null, ILogger? logger = null)
    {
        _bridge = bridge;
        _deviceSerialNumber = deviceSerialNumber;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _bridge.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new AgentOSException(
                "Failed to connect the adb client to the server. Make sure the adb server is running and the " +
                "device is listed by 'adb devices'. The error message: " + error.Message, error);
        }
        // This flag must be set before the device query, which throws while it is false.
        _clientConnected = true;
        var serials = await GetConnectedDevicesSerialNumbersAsync(cancellationToken).ConfigureAwait(false);
        // serials[0] always exists, because the query above throws on an empty list. An explicit
        // serial must appear in that list.
        _selectedDeviceSerial = _deviceSerialNumber ?? serials[0];
        if (!serials.Contains(_selectedDeviceSerial))
        {
            throw new AgentOSException("Device name " + _selectedDeviceSerial + " not found");
        }
        _logger.LogInformation("Selected device {DeviceSerial}", _selectedDeviceSerial);
        // Display 0 is selected before the boot wait, so a device that boots in time can take
        // input as soon as ConnectAsync returns.
        await SetDisplayByIndexAsync(0, cancellationToken).ConfigureAwait(false);
        await WaitBootCompleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> GetConnectedDevicesSerialNumbersAsync(CancellationToken cancellationToken = default)
    {
        // This also throws after DisposeAsync, which clears the flag.
        if (!_clientConnected)
        {
            throw new AgentOSException("No adb client is connected, did you call the connect method?");
        }
        var serials = await _bridge.GetDeviceSerialNumbersAsync(cancellationToken).ConfigureAwait(false);
        return serials.Count > 0
            ? serials
            : throw new AgentOSException(
                "No devices are connected. If you are using an emulator, make sure the emulator is running. " +
                "If you are using a real device, make sure the device is connected.");
    }

    /// <summary>
    /// Each call asks the device again and first checks that the selected device is still listed.
    /// </summary>
    public async Task<IReadOnlyList<AndroidDisplay>> GetConnectedDisplaysAsync(CancellationToken cancellationToken = default)
    {
        var output = await _bridge.ShellAsync(await SerialAsync(cancellationToken).ConfigureAwait(false),
            "dumpsys SurfaceFlinger --display-id", cancellationToken).ConfigureAwait(false);
        return ParseDisplays(output);
    }

    /// <summary>
    /// The displays in <c>dumpsys SurfaceFlinger --display-id</c> output; one display is the
    /// <see cref="SingleAndroidDisplay"/>, none the <see cref="UnknownAndroidDisplay"/>.
    /// </summary>
    internal static IReadOnlyList<AndroidDisplay> ParseDisplays(string dumpsysOutput)
    {
        // Lines are trimmed of a trailing CR, so CRLF output from a device shell still matches the
        // pattern.
        var displays = dumpsysOutput.Split('\n')
            .Select(line => DisplayLinePattern().Match(line.TrimEnd('\r')))
            .Where(match => match.Success)
            .Select(match =>
            {
                var port = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // The display ID comes from the port: port=0 gives 0, and port=3 gives 4. No port
                // yields ID 1.
                return new AndroidDisplay(ulong.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    match.Groups[3].Value, port == 0 ? 0 : port + 1);
            })
            .ToList();
        return displays.Count switch
        {
            0 => [new UnknownAndroidDisplay()],
            1 => [new SingleAndroidDisplay(displays[0].DisplayName)],
            _ => displays,
        };
    }

    public async Task SetDisplayByIndexAsync(int displayIndex = 0, CancellationToken cancellationToken = default)
    {
        var displays = await GetConnectedDisplaysAsync(cancellationToken).ConfigureAwait(false);
        _selectedDisplay = displayIndex < displays.Count
            ? displays[displayIndex]
            : throw new AgentOSException($"Display index {displayIndex} out of range it must be less than {displays.Count}.");
    }

    public Task SetDisplayByIdAsync(int displayId, CancellationToken cancellationToken = default) =>
        SelectDisplayAsync(d => d.DisplayId == displayId, $"Display ID {displayId} not found", cancellationToken);

    public Task SetDisplayByUniqueIdAsync(ulong displayUniqueId, CancellationToken cancellationToken = default) =>
        SelectDisplayAsync(d => d.UniqueDisplayId == displayUniqueId, $"Display unique ID {displayUniqueId} not found", cancellationToken);

    public Task SetDisplayByNameAsync(string displayName, CancellationToken cancellationToken = default) =>
        SelectDisplayAsync(d => d.DisplayName == displayName, "Display name " + displayName + " not found", cancellationToken);

    private async Task SelectDisplayAsync(Func<AndroidDisplay, bool> match, string notFound, CancellationToken cancellationToken)
    {
        var displays = await GetConnectedDisplaysAsync(cancellationToken).ConfigureAwait(false);
        // If several displays match, the first one listed is selected.
        _selectedDisplay = displays.FirstOrDefault(match) ?? throw new AgentOSException(notFound);
    }

    public async Task<(string DeviceSerial, AndroidDisplay Display)> GetSelectedDeviceInfosAsync(CancellationToken cancellationToken = default)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        return (serial, Display());
    }

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        var png = await _bridge.ShellBinaryAsync(await SerialAsync(cancellationToken).ConfigureAwait(false),
            "/system/bin/screencap -p " + Display().GetDisplayUniqueIdFlag(), cancellationToken).ConfigureAwait(false);
        // Old devices' shells turn every LF into CRLF; the PNG signature's sixth byte shows it.
        return ImageData.FromBytes(png.Length > 5 && png[5] == 0x0D ? ReplaceCrLf(png) : png);
    }

    public async Task<string> ShellAsync(string command, CancellationToken cancellationToken = default)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        // This is called only for its check, so a shell command fails while no display is selected
        // even though the display is not used.
        Display();
        return await _bridge.ShellAsync(serial, command, cancellationToken).ConfigureAwait(false);
    }

    public Task TapAsync(int x, int y, CancellationToken cancellationToken = default) =>
        InputAsync($"tap {x} {y}", cancellationToken);

    public Task SwipeAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default) =>
        InputAsync($"swipe {x1} {y1} {x2} {y2} {durationInMs}", cancellationToken);

    public Task DragAndDropAsync(int x1, int y1, int x2, int y2, int durationInMs = 1000, CancellationToken cancellationToken = default) =>
        InputAsync($"draganddrop {x1} {y1} {x2} {y2} {durationInMs}", cancellationToken);

    /// <summary>Types printable ASCII text; anything else is refused, as <c>input text</c> cannot type it.</summary>
    public Task TypeAsync(string text, CancellationToken cancellationToken = default) =>
        text.Any(c => c < ' ' || c > '~')
            ? throw new AgentOSException("Text contains non-printable characters: " + text +
                " or special characters which are not supported by the device")
            : InputAsync("text " + ShlexQuote(text).Replace(" ", "%s", StringComparison.Ordinal), cancellationToken);

    public Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default) =>
        InputAsync($"keyevent {key}", cancellationToken);

    public Task KeyCombinationAsync(IReadOnlyList<AndroidKey> keys, int durationInMs = 100, CancellationToken cancellationToken = default) =>
        keys.Count < 2
            ? throw new AgentOSException("Key combination must contain at least 2 keys")
            : InputAsync($"keycombination -t {durationInMs} {string.Join(" ", keys)}", cancellationToken);

    public async Task PushAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        // The device is checked before the local file, so a missing device is reported first.
        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException("Local path " + localPath + " does not exist", localPath);
        }
        await _bridge.PushAsync(serial, localPath, remotePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task PullAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        // A relative local path resolves against the current directory, and its parent folder is
        // created if needed.
        if (Path.GetDirectoryName(Path.GetFullPath(localPath)) is { Length: > 0 } parent)
        {
            Directory.CreateDirectory(parent);
        }
        await _bridge.PullAsync(serial, remotePath, localPath, cancellationToken).ConfigureAwait(false);
    }

    public async Task<UiElementCollection> GetUiElementsAsync(CancellationToken cancellationToken = default)
    {
        var dump = await ShellAsync($"uiautomator dump {UiAutomatorDumpPath}", cancellationToken).ConfigureAwait(false);
        // Success is recognised only by the word "dumped" in the tool's output.
        if (!dump.Contains("dumped", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentOSException("Failed to dump UI hierarchy: " + dump);
        }
        var xml = await ShellAsync($"cat {UiAutomatorDumpPath}", cancellationToken).ConfigureAwait(false);
        // Blank output gives an empty collection instead of a parse error.
        return string.IsNullOrWhiteSpace(xml) ? new UiElementCollection([]) : UiElementCollection.BuildFromXmlDump(xml);
    }

    public ValueTask DisposeAsync()
    {
        // After disposal, every device call fails with the "not connected" error.
        _clientConnected = false;
        _selectedDeviceSerial = null;
        _bridge.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Quotes a value for the device's shell when it holds anything but safe characters.</summary>
    internal static string ShlexQuote(string value) =>
        value.Length == 0 ? "''"
        : !UnsafeShellCharacterPattern().IsMatch(value) ? value
        : "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    private async Task InputAsync(string command, CancellationToken cancellationToken)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        // Every input command carries the selected display's flag.
        await _bridge.ShellAsync(serial, $"input {Display().GetDisplayIdFlag()} {command}", cancellationToken).ConfigureAwait(false);
    }

    private AndroidDisplay Display() =>
        _selectedDisplay ?? throw new AgentOSException("No display is selected, did you call on of the set_display methods?");

    private async Task<string> SerialAsync(CancellationToken cancellationToken)
    {
        // The device list is fetched on each call, so every command fails once the selected device
        // is unplugged.
        var serials = await GetConnectedDevicesSerialNumbersAsync(cancellationToken).ConfigureAwait(false);
        return _selectedDeviceSerial switch
        {
            null => throw new AgentOSException("No device is selected, did you call on of the set_device methods?"),
            var serial when !serials.Contains(serial) => throw new AgentOSException("Device " + serial + " not found in connected devices"),
            var serial => serial,
        };
    }

    private async Task WaitBootCompleteAsync(CancellationToken cancellationToken)
    {
        var serial = await SerialAsync(cancellationToken).ConfigureAwait(false);
        var end = DateTimeOffset.UtcNow + BootTimeout;
        while (true)
        {
            string? result = null;
            try
            {
                result = await _bridge.ShellAsync(serial, "getprop sys.boot_completed", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogDebug(error, "Boot state of {DeviceSerial} not readable yet", serial);
            }
            if (result?.Trim() == "1")
            {
                return;
            }
            // The deadline is checked after each read, so a read that succeeds late still counts.
            // The wait can exceed BootTimeout by one shell call.
            if (DateTimeOffset.UtcNow >= end)
            {
                throw new AgentOSException($"Device {serial} did not finish booting within {BootTimeout.TotalSeconds:0}s.");
            }
            await Task.Delay(BootPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static byte[] ReplaceCrLf(byte[] data)
    {
        using var output = new MemoryStream(data.Length);
        for (var i = 0; i < data.Length; i++)
        {
            // Only a CR directly before an LF is dropped, so 0D 0D 0A becomes 0D 0A and a lone CR
            // is kept. In a converted PNG, the signature's 0D 0A at offsets 4 and 5 reads 0D 0D
            // 0A, which is why offset 5 shows 0x0D.
            if (data[i] == 0x0D && i + 1 < data.Length && data[i + 1] == 0x0A)
            {
                continue;
            }
            output.WriteByte(data[i]);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The groups hold the unique ID, the port, and the quoted display name.
    /// </summary>
    [GeneratedRegex(@"^Display (\d+) .* port=(\d+) .* displayName=""([^""]*?)""")]
    private static partial Regex DisplayLinePattern();

    /// <summary>
    /// Any character outside this set makes ShlexQuote wrap the value in quotes.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9_@%+=:,./-]")]
    private static partial Regex UnsafeShellCharacterPattern();
}
