using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using BridaVan.Imaging;
using BridaVan.Reporting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.Android;

public sealed partial class AdbAndroidAgentOs : IAndroidAgentOs, IAsyncDisposable
{
    /// <summary>
    /// Every reporter message from this class is tagged with this role.
    /// </summary>
    private const string ReporterRoleName = "AndroidAgentOS";
    /// <summary>
    /// Fixed path on the device; each dump overwrites the previous file.
    /// </summary>
    private const string UiAutomatorDumpPath = "/data/local/tmp/bridavan_window_dump.xml";

    private static readonly TimeSpan BootTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BootPollInterval = TimeSpan.FromSeconds(1);

    private readonly IAdbBridge _bridge;
    private readonly IReporter _reporter;
    private readonly ILogger _logger;
    private readonly string? _deviceSerialNumber;
    private readonly int _deviceIndex;

    private bool _clientConnected;
    private string? _selectedDeviceSerial;
    private AndroidDisplay? _selectedDisplay;
    private IReadOnlyList<AndroidDisplay> _displays = [];

    public AdbAndroidAgentOs(
        string? deviceSerialNumber = null,
        int deviceIndex = 0,
        IReporter? reporter = null,
        ILogger? logger = null)
        : this(new AdbClientBridge(), deviceSerialNumber, deviceIndex, reporter, logger)
    {
    }

    internal AdbAndroidAgentOs(
        IAdbBridge bridge,
        string? deviceSerialNumber = null,
        int deviceIndex = 0,
        IReporter? reporter = null,
        ILogger? logger = null)
    {
        _bridge = bridge;
        _deviceSerialNumber = deviceSerialNumber;
        _deviceIndex = deviceIndex;
        _reporter = reporter ?? NullReporter.Instance;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task ConnectAdbClientAsync(CancellationToken cancellationToken = default)
    {
        // A second call throws, so ConnectAsync can run only once per connection.
        if (_clientConnected)
        {
            throw new AgentOsException("Adb client is already connected");
        }
        try
        {
            await _bridge.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new AgentOsException(
                "Failed to connect the adb client to the server. Make sure the adb " +
                "server is running. If you are using a real device, make sure the " +
                "device is connected and listed after executing the 'adb devices' " +
                "command. If you are using an emulator, make sure the emulator is " +
                "running. The error message: " + error.Message,
                error);
        }

        // Set only after the bridge connected, so a failed attempt can be retried.
        _clientConnected = true;
        _logger.LogInformation("Connected to adb client");
        _reporter.AddMessage(ReporterRoleName, "Connected to adb client");
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Order matters: the client must be connected before devices can be listed, and selecting
        // a device also selects display 0 before the boot wait runs.
        await ConnectAdbClientAsync(cancellationToken).ConfigureAwait(false);
        if (_deviceSerialNumber is not null)
        {
            await SetDeviceBySerialNumberAsync(_deviceSerialNumber, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await SetDeviceByIndexAsync(_deviceIndex, cancellationToken).ConfigureAwait(false);
        }

        await WaitBootCompleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only resets local state; the bridge stays open and is released in DisposeAsync.
    /// _selectedDisplay and _displays are left as they are.
    /// </summary>
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _clientConnected = false;
        _selectedDeviceSerial = null;
        _logger.LogInformation("Disconnected from adb client");
        _reporter.AddMessage(ReporterRoleName, "Disconnected from adb client");
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<AndroidDisplay>> GetConnectedDisplaysAsync(
        CancellationToken cancellationToken = default)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        string output = await _bridge.ShellAsync(
            serial,
            "dumpsys SurfaceFlinger --display-id",
            cancellationToken).ConfigureAwait(false);
        return ParseDisplays(output);
    }

    internal static IReadOnlyList<AndroidDisplay> ParseDisplays(string dumpsysOutput)
    {
        var displays = new List<AndroidDisplay>();
        // Splits on LF and trims a trailing CR so both LF and CRLF shell output parse the same.
        foreach (string rawLine in dumpsysOutput.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            // Cheap prefix filter; only lines starting with "Display" reach the regex.
            if (!line.StartsWith("Display", StringComparison.Ordinal))
            {
                continue;
            }
            Match match = DisplayLinePattern().Match(line);
            if (!match.Success)
            {
                continue;
            }
            // Ids wider than ulong, or ports wider than int, throw OverflowException instead of
            // being skipped.
            ulong uniqueId = ulong.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int port = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // Maps the adb port to the display id used by this class: port 0 gives 0, and any
            // other port is shifted by one, so port 1 gives 2 and port 3 gives 4. Id 1 is never
            // produced here.
            int displayId = port == 0 ? 0 : port + 1;
            string displayName = match.Groups[3].Value;
            displays.Add(new AndroidDisplay(uniqueId, displayName, displayId));
        }

        // Callers always get at least one entry: no matched lines give a single
        // UnknownAndroidDisplay, and exactly one match is replaced by a SingleAndroidDisplay that
        // keeps only its name, so the parsed ids of a lone display are dropped.
        if (displays.Count == 0)
        {
            return [new UnknownAndroidDisplay()];
        }
        if (displays.Count == 1)
        {
            return [new SingleAndroidDisplay(displays[0].DisplayName)];
        }
        return displays;
    }

    public async Task SetDisplayByIndexAsync(
        int displayIndex = 0,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AndroidDisplay> displays = await GetConnectedDisplaysAsync(cancellationToken)
            .ConfigureAwait(false);
        _displays = displays;
        if (_displays.Count == 0)
        {
            _displays = [new AndroidDisplay(0UL, "Default", 0)];
        }

        if (displayIndex >= _displays.Count)
        {
            throw new AgentOsException(
                $"Display index {displayIndex} out of range it must be less than {_displays.Count}.");
        }

        SetDisplay(_displays[displayIndex]);
    }

    public async Task SetDisplayByIdAsync(
        int displayId,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AndroidDisplay> displays = await GetConnectedDisplaysAsync(cancellationToken)
            .ConfigureAwait(false);
        _displays = displays;
        if (_displays.Count == 0)
        {
            throw new AgentOsException("No displays connected");
        }

        foreach (AndroidDisplay display in _displays)
        {
            if (display.DisplayId == displayId)
            {
                SetDisplay(display);
                return;
            }
        }

        throw new AgentOsException($"Display ID {displayId} not found");
    }

    public async Task SetDisplayByUniqueIdAsync(
        ulong displayUniqueId,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AndroidDisplay> displays = await GetConnectedDisplaysAsync(cancellationToken)
            .ConfigureAwait(false);
        _displays = displays;
        if (_displays.Count == 0)
        {
            throw new AgentOsException("No displays connected");
        }

        foreach (AndroidDisplay display in _displays)
        {
            if (display.UniqueDisplayId == displayUniqueId)
            {
                SetDisplay(display);
                return;
            }
        }

        throw new AgentOsException($"Display unique ID {displayUniqueId} not found");
    }

    public async Task SetDisplayByNameAsync(
        string displayName,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<AndroidDisplay> displays = await GetConnectedDisplaysAsync(cancellationToken)
            .ConfigureAwait(false);
        _displays = displays;
        if (_displays.Count == 0)
        {
            throw new AgentOsException("No displays connected");
        }

        foreach (AndroidDisplay display in _displays)
        {
            if (display.DisplayName == displayName)
            {
                SetDisplay(display);
                return;
            }
        }

        throw new AgentOsException("Display name " + displayName + " not found");
    }

    public async Task SetDeviceByIndexAsync(
        int deviceIndex = 0,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> deviceSerialNumbers = await GetConnectedDevicesAsync(cancellationToken)
            .ConfigureAwait(false);
        if (deviceIndex >= deviceSerialNumbers.Count)
        {
            throw new AgentOsException(
                $"Device index {deviceIndex} out of range it must be less than {deviceSerialNumbers.Count}.");
        }

        _selectedDeviceSerial = deviceSerialNumbers[deviceIndex];
        // Selecting by index records a plain message, while selecting by serial also reports a
        // screenshot.
        _reporter.AddMessage(ReporterRoleName, "Device " + _selectedDeviceSerial + " set as active");
        await SetDisplayByIndexAsync(0, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetDeviceBySerialNumberAsync(
        string deviceSerialNumber,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> deviceSerialNumbers = await GetConnectedDevicesAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (string deviceSerial in deviceSerialNumbers)
        {
            if (deviceSerial == deviceSerialNumber)
            {
                _selectedDeviceSerial = deviceSerial;
                _logger.LogInformation("Selected device {DeviceSerial}", deviceSerial);
                await SetDisplayByIndexAsync(0, cancellationToken).ConfigureAwait(false);
                await ReportWithScreenshotAsync(
                    "Device " + _selectedDeviceSerial + " set as active",
                    definedPoint: null,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        throw new AgentOsException("Device name " + deviceSerialNumber + " not found");
    }

    public async Task<IAsyncDisposable> TemporarySelectAsync(
        string deviceSerialNumber,
        CancellationToken cancellationToken = default)
    {
        // Captured before the switch, since SetDeviceBySerialNumberAsync overwrites
        // _selectedDeviceSerial.
        string? previous = _selectedDeviceSerial;
        _reporter.AddMessage(
            ReporterRoleName,
            $"temporary_select('{deviceSerialNumber}') [previous={(previous is null ? "None" : "'" + previous + "'")}]");
        await SetDeviceBySerialNumberAsync(deviceSerialNumber, cancellationToken)
            .ConfigureAwait(false);
        return new TemporarySelection(this, deviceSerialNumber, previous);
    }

    private sealed class TemporarySelection(
        AdbAndroidAgentOs agentOs,
        string deviceSerialNumber,
        string? previous) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Restores only when a device was selected before and it differs from the temporary
            // one; with no prior selection the temporary device stays active.
            if (previous is not null && previous != deviceSerialNumber)
            {
                // Runs without a cancellation token, because DisposeAsync takes none.
                await agentOs.SetDeviceBySerialNumberAsync(previous).ConfigureAwait(false);
            }
            agentOs._reporter.AddMessage(
                ReporterRoleName,
                "temporary_select('" + deviceSerialNumber + "') -> restored");
        }
    }

    public async Task<ImageData> ScreenshotAsync(CancellationToken cancellationToken = default)
    {
        ImageData screenshot = await TakeScreenshotAsync(cancellationToken).ConfigureAwait(false);
        _reporter.AddMessage(ReporterRoleName, "screenshot()", screenshot);
        return screenshot;
    }

    public async Task<string> ShellAsync(
        string command,
        CancellationToken cancellationToken = default)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        CheckIfDisplayIsSelected();
        string result = await _bridge.ShellAsync(serial, command, cancellationToken)
            .ConfigureAwait(false);
        // The full command and its output are reported verbatim.
        _reporter.AddMessage(ReporterRoleName, $"shell(command='{command}') -> '{result}'");
        return result;
    }

    public async Task TapAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        // Reported before the tap, then again after, both annotated at the tap point, so the
        // report shows the target on the screen before and after the change.
        await ReportWithScreenshotAsync($"tap(x={x}, y={y})", (x, y), cancellationToken).ConfigureAwait(false);
        await _bridge.ShellAsync(serial, $"input {displayFlag} tap {x} {y}", cancellationToken)
            .ConfigureAwait(false);
        await ReportWithScreenshotAsync($"After tap(x={x}, y={y})", (x, y), cancellationToken).ConfigureAwait(false);
    }

    public async Task SwipeAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default)
    {
        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        // The before-shot marks the start point and the after-shot marks the end point.
        await ReportWithScreenshotAsync(
            $"Swiping from (x1={x1}, y1={y1}) to (x2={x2}, y2={y2}) in {durationInMs}ms",
            (x1, y1),
            cancellationToken).ConfigureAwait(false);
        await _bridge.ShellAsync(
            serial,
            $"input {displayFlag} swipe {x1} {y1} {x2} {y2} {durationInMs}",
            cancellationToken).ConfigureAwait(false);
        await ReportWithScreenshotAsync(
            $"After swiping from (x1={x1}, y1={y1}) to (x2={x2}, y2={y2})",
            (x2, y2),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task DragAndDropAsync(
        int x1,
        int y1,
        int x2,
        int y2,
        int durationInMs = 1000,
        CancellationToken cancellationToken = default)
    {
        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        await ReportWithScreenshotAsync(
            $"Dragging and dropping from (x1={x1}, y1={y1}) to (x2={x2}, y2={y2})",
            (x1, y1),
            cancellationToken).ConfigureAwait(false);
        await _bridge.ShellAsync(
            serial,
            $"input {displayFlag} draganddrop {x1} {y1} {x2} {y2} {durationInMs}",
            cancellationToken).ConfigureAwait(false);
        await ReportWithScreenshotAsync(
            $"After drag and drop from (x1={x1}, y1={y1}) to (x2={x2}, y2={y2})",
            (x2, y2),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task TypeAsync(string text, CancellationToken cancellationToken = default)
    {
        // Only printable ASCII (0x20 to 0x7E) passes, so tabs, newlines and any non-ASCII letter
        // are rejected before the device is touched. Empty text passes and is sent as ''.
        if (text.Any(character => character < ' ' || character > '~'))
        {
            throw new AgentOsException(
                "Text contains non-printable characters: " + text +
                " or special characters which are not supported by the device");
        }

        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        // Quoting runs before the space replacement, so the %s lands inside the quotes; Android's
        // input text reads %s as a space. Example: "a b" becomes 'a b' and then 'a%sb'.
        string shellSafeText = ShlexQuote(text).Replace(" ", "%s", StringComparison.Ordinal);
        await ReportWithScreenshotAsync("Typing text: '" + text + "'", null, cancellationToken)
            .ConfigureAwait(false);
        await _bridge.ShellAsync(
            serial,
            "input " + displayFlag + " text " + shellSafeText,
            cancellationToken).ConfigureAwait(false);
        await ReportWithScreenshotAsync("After typing text: '" + text + "'", null, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task KeyTapAsync(AndroidKey key, CancellationToken cancellationToken = default)
    {
        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        await ReportWithScreenshotAsync($"Tapping key: '{key}'", null, cancellationToken).ConfigureAwait(false);
        await _bridge.ShellAsync(serial, $"input {displayFlag} keyevent {key}", cancellationToken)
            .ConfigureAwait(false);
        await ReportWithScreenshotAsync($"After tapping key: '{key}'", null, cancellationToken).ConfigureAwait(false);
    }

    public async Task KeyCombinationAsync(
        IReadOnlyList<AndroidKey> keys,
        int durationInMs = 100,
        CancellationToken cancellationToken = default)
    {
        // Fewer than two keys is rejected; a single key goes through KeyTapAsync instead.
        if (keys.Count < 2)
        {
            throw new AgentOsException("Key combination must contain at least 2 keys");
        }

        // Keys are joined with spaces using their enum names, which become the keycombination
        // arguments.
        string keysString = string.Join(" ", keys);
        (string serial, string displayFlag) = await GetSelectedDeviceAndDisplayFlagAsync(cancellationToken)
            .ConfigureAwait(false);
        await ReportWithScreenshotAsync(
            "Performing key combination: '" + keysString + "'",
            null,
            cancellationToken).ConfigureAwait(false);
        await _bridge.ShellAsync(
            serial,
            $"input {displayFlag} keycombination -t {durationInMs} {keysString}",
            cancellationToken).ConfigureAwait(false);
        await ReportWithScreenshotAsync(
            $"key_combination(keys=[{string.Join(", ", keys)}], duration_in_ms={durationInMs})",
            null,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> GetConnectedDevicesSerialNumbersAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> deviceSerialNumbers = await GetConnectedDevicesAsync(cancellationToken)
            .ConfigureAwait(false);
        string quoted = "[" + string.Join(
            ", ",
            deviceSerialNumbers.Select(serial => "'" + serial + "'")) + "]";
        _reporter.AddMessage(ReporterRoleName, "get_connected_devices_serial_numbers() -> " + quoted);
        return deviceSerialNumbers;
    }

    public async Task<(string SerialNumber, AndroidDisplay Display)> GetSelectedDeviceInfosAsync(
        CancellationToken cancellationToken = default)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        CheckIfDisplayIsSelected();
        _reporter.AddMessage(
            ReporterRoleName,
            "get_selected_device_infos() -> Selected device serial number: '" + serial + "' " +
            $"and selected display: '{_selectedDisplay}'");
        // CheckIfDisplayIsSelected has already thrown if no display is selected.
        return (serial, _selectedDisplay!);
    }

    public async Task PushAsync(
        string localPath,
        string remotePath,
        CancellationToken cancellationToken = default)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        // The device check runs first, so a missing device is reported before a missing local
        // file.
        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException("Local path " + localPath + " does not exist", localPath);
        }

        await _bridge.PushAsync(serial, localPath, remotePath, cancellationToken)
            .ConfigureAwait(false);
        _reporter.AddMessage(
            ReporterRoleName,
            $"push(local_path='{localPath}', remote_path='{remotePath}')");
    }

    public async Task PullAsync(
        string remotePath,
        string localPath,
        CancellationToken cancellationToken = default)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);

        // GetFullPath resolves a relative local path against the current directory before its
        // parent folder is created.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(localPath));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        await _bridge.PullAsync(serial, remotePath, localPath, cancellationToken)
            .ConfigureAwait(false);
        _reporter.AddMessage(
            ReporterRoleName,
            $"pull(remote_path='{remotePath}', local_path='{localPath}')");
    }

    public async Task<UiElementCollection> GetUiElementsAsync(
        CancellationToken cancellationToken = default)
    {
        await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        string dumpOutput = await ShellAsync(
            $"uiautomator dump {UiAutomatorDumpPath}",
            cancellationToken).ConfigureAwait(false);
        // The dump is treated as failed unless its output mentions "dumped" (any case); the raw
        // output goes into the exception.
        if (!dumpOutput.Contains("dumped", StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentOsException("Failed to dump UI hierarchy: " + dumpOutput);
        }

        string xmlContent = await ShellAsync($"cat {UiAutomatorDumpPath}", cancellationToken)
            .ConfigureAwait(false);
        // Empty or whitespace-only file content gives an empty collection rather than an XML parse
        // error.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            return new UiElementCollection([]);
        }

        return UiElementCollection.BuildFromXmlDump(xmlContent);
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnects only when connected, but the bridge is disposed in every case.
        if (_clientConnected)
        {
            await DisconnectAsync().ConfigureAwait(false);
        }
        _bridge.Dispose();
    }

    internal static string ShlexQuote(string value)
    {
        if (value.Length == 0)
        {
            return "''";
        }
        // Strings made only of the characters allowed by UnsafeShellCharacterPattern are passed
        // through bare, e.g. a.b/c stays unquoted.
        if (!UnsafeShellCharacterPattern().IsMatch(value))
        {
            return value;
        }
        // Each single quote closes the quoted run, emits a quote inside double quotes, then
        // reopens, so it's becomes 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }

    private void SetDisplay(AndroidDisplay display)
    {
        _selectedDisplay = display;
        _reporter.AddMessage(ReporterRoleName, $"Display '{display}' set as active");
    }

    private async Task WaitBootCompleteAsync(CancellationToken cancellationToken)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        // The deadline is checked only after a poll, so at least one poll always runs, and the
        // wait can overrun the timeout by up to one poll interval plus one shell call.
        DateTimeOffset endTime = DateTimeOffset.UtcNow + BootTimeout;
        while (true)
        {
            string? result = null;
            try
            {
                result = await _bridge.ShellAsync(
                    serial,
                    "getprop sys.boot_completed",
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The device might not be ready, we will try again
            }

            // Trim strips the trailing newline from getprop output; a failed call leaves result
            // null, which counts as not booted.
            if (result?.Trim() == "1")
            {
                return;
            }
            if (DateTimeOffset.UtcNow > endTime)
            {
                throw new AgentOsException(
                    $"Device {serial} did not finish booting within {BootTimeout.TotalSeconds:F0} seconds.");
            }
            await Task.Delay(BootPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReportWithScreenshotAsync(
        string message,
        (int X, int Y)? definedPoint,
        CancellationToken cancellationToken)
    {
        // A screenshot costs an extra adb round trip, so it is taken only when the reporter wants
        // images; otherwise just the text is recorded.
        if (!_reporter.WantsImages)
        {
            _reporter.AddMessage(ReporterRoleName, message);
            return;
        }
        ImageData screenshot = await TakeScreenshotAsync(cancellationToken).ConfigureAwait(false);
        _reporter.AddMessage(
            ReporterRoleName,
            message,
            definedPoint is { } point
                ? ImageAnnotator.Annotate(screenshot, [point])
                : screenshot);
    }

    private async Task<(string Serial, string DisplayFlag)> GetSelectedDeviceAndDisplayFlagAsync(
        CancellationToken cancellationToken)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        CheckIfDisplayIsSelected();
        return (serial, _selectedDisplay!.GetDisplayIdFlag());
    }

    private async Task<ImageData> TakeScreenshotAsync(CancellationToken cancellationToken)
    {
        string serial = await GetSelectedDeviceSerialAsync(cancellationToken).ConfigureAwait(false);
        CheckIfDisplayIsSelected();
        // Screenshots select the display through the unique-id flag, while input commands use the
        // display-id flag from GetDisplayIdFlag.
        string displayIdFlag = _selectedDisplay!.GetDisplayUniqueIdFlag();

        byte[] pngData = await _bridge.ShellBinaryAsync(
            serial,
            "/system/bin/screencap -p " + displayIdFlag,
            cancellationToken).ConfigureAwait(false);

        // Android converts \n to \r\n in PNG data if the process is not binary-safe.
        // The PNG signature's 6th byte would then be 0x0D: undo that replacement.
        if (pngData.Length > 5 && pngData[5] == 0x0D)
        {
            pngData = ReplaceCrLf(pngData);
        }
        return ImageData.FromBytes(pngData);
    }

    private static byte[] ReplaceCrLf(byte[] data)
    {
        using var output = new MemoryStream(data.Length);
        for (int index = 0; index < data.Length; index++)
        {
            // Only a CR directly followed by LF is collapsed to a single LF; a lone CR or a CR as
            // the last byte is copied unchanged. Example: 0D 0A 41 becomes 0A 41, while 0D 41
            // stays.
            if (data[index] == 0x0D && index + 1 < data.Length && data[index + 1] == 0x0A)
            {
                output.WriteByte(0x0A);
                index++;
            }
            else
            {
                output.WriteByte(data[index]);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// MemberNotNull tells the compiler _selectedDisplay is non-null once this returns without
    /// throwing.
    /// </summary>
    [MemberNotNull(nameof(_selectedDisplay))]
    private void CheckIfDisplayIsSelected()
    {
        if (_selectedDisplay is null)
        {
            throw new AgentOsException(
                "No display is selected, did you call on of the set_display methods?");
        }
    }

    /// <summary>
    /// The device list is fetched on every call, so an unplugged device fails here with "not
    /// found". Fetching first also means the no-client and no-devices errors take precedence over
    /// the no-selection error.
    /// </summary>
    private async Task<string> GetSelectedDeviceSerialAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<string> deviceSerialNumbers = await GetConnectedDevicesAsync(cancellationToken)
            .ConfigureAwait(false);
        if (_selectedDeviceSerial is null)
        {
            throw new AgentOsException(
                "No device is selected, did you call on of the set_device methods?");
        }
        if (!deviceSerialNumbers.Contains(_selectedDeviceSerial))
        {
            throw new AgentOsException(
                "Device " + _selectedDeviceSerial + " not found in connected devices");
        }
        return _selectedDeviceSerial;
    }

    private async Task<IReadOnlyList<string>> GetConnectedDevicesAsync(
        CancellationToken cancellationToken)
    {
        if (!_clientConnected)
        {
            throw new AgentOsException("No adb client is connected, did you call the connect method?");
        }

        IReadOnlyList<string> deviceSerialNumbers = await _bridge.GetDeviceSerialNumbersAsync(
            cancellationToken).ConfigureAwait(false);
        if (deviceSerialNumbers.Count == 0)
        {
            throw new AgentOsException(
                "No devices are connected. If you are using an emulator, make sure the emulator is " +
                "running. If you are using a real device, make sure the device is connected.");
        }
        return deviceSerialNumbers;
    }

    /// <summary>
    /// Group 1 is the unique id, group 2 the port, group 3 the name up to the next double quote.
    /// </summary>
    [GeneratedRegex(@"Display (\d+) .* port=(\d+) .* displayName=""([^""]*?)""")]
    private static partial Regex DisplayLinePattern();

    /// <summary>
    /// Any character outside this set forces ShlexQuote to wrap the value in single quotes.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9_@%+=:,./-]")]
    private static partial Regex UnsafeShellCharacterPattern();
}
