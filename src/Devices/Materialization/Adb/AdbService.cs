using System.Text.RegularExpressions;
using BridaVan.Devices.Setup;

namespace BridaVan.Devices.Materialization.Adb;

/// <summary>
/// The adb command line: lists the devices the adb server sees (<c>adb devices -l</c>), connects
/// and disconnects wireless ones, and reads a device's properties.
/// </summary>
/// <param name="resolveAdb">Finds the adb binary; null when there is none.</param>
/// <param name="runner">Runs it.</param>
public sealed partial class AdbService(Func<string?> resolveAdb, IProcessRunner? runner = null)
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private const string NoPermissions = "no permissions";

    private readonly IProcessRunner _run = runner ?? new RealProcessRunner();

    /// <summary>
    /// The devices in <c>adb devices -l</c> output: one per line after the header, the serial,
    /// the state, then <c>key:value</c> pairs; daemon notices (<c>* …</c>) are skipped.
    /// </summary>
    public static IReadOnlyList<AdbDeviceInfo> ParseDevices(string output)
    {
        var devices = new List<AdbDeviceInfo>();
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('*') || line.StartsWith("List of devices", StringComparison.Ordinal))
                continue;

            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                continue;

            var rest = parts[1].Trim();
            AdbDeviceState state;
            if (rest.StartsWith(NoPermissions, StringComparison.Ordinal))
            {
                state = AdbDeviceState.NoPermissions;
            }
            else
            {
                state = rest.Split(' ', 2)[0] switch
                {
                    "device" => AdbDeviceState.Device,
                    "offline" => AdbDeviceState.Offline,
                    "unauthorized" => AdbDeviceState.Unauthorized,
                    _ => AdbDeviceState.Unknown,
                };
            }

            var pairs = PairPattern().Matches(rest).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            devices.Add(new AdbDeviceInfo(
                parts[0],
                state,
                pairs.GetValueOrDefault("product"),
                pairs.GetValueOrDefault("model"),
                pairs.GetValueOrDefault("device"),
                pairs.GetValueOrDefault("transport_id")));
        }

        return devices;
    }

    /// <summary>True when adb is found and runs.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (resolveAdb() is not { } adb)
            return false;
        try
        {
            return (await _run.RunAsync(adb, ["version"], timeout: CommandTimeout, cancellationToken: cancellationToken)).Ok;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The devices the adb server sees now (it is started when it is not running).</summary>
    public async Task<IReadOnlyList<AdbDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        var result = await AdbAsync(["devices", "-l"], cancellationToken);
        if (!result.Ok)
            throw new BridaVan.Devices.Declarations.Provisioning.ToolFailedException(
                "adb", "adb", result.ExitCode, "adb could not list the devices:", (result.Stderr + result.Stdout).Trim());
        return ParseDevices(result.Stdout);
    }

    /// <summary>
    /// <c>adb connect</c> to a wireless device (<c>host[:port]</c>). adb exits with 0 even when it
    /// could not connect, so its words decide; the output is returned either way.
    /// </summary>
    public async Task<(bool Ok, string Output)> ConnectAsync(string target, CancellationToken cancellationToken = default)
    {
        var result = await AdbAsync(["connect", target], cancellationToken);
        var output = (result.Stdout + result.Stderr).Trim();
        var ok = result.Ok
                 && output.Contains("connected to", StringComparison.OrdinalIgnoreCase)
                 && !output.Contains("cannot", StringComparison.OrdinalIgnoreCase)
                 && !output.Contains("failed", StringComparison.OrdinalIgnoreCase);
        return (ok, output);
    }

    /// <summary><c>adb disconnect</c> a wireless device.</summary>
    public async Task<(bool Ok, string Output)> DisconnectAsync(string serial, CancellationToken cancellationToken = default)
    {
        var result = await AdbAsync(["disconnect", serial], cancellationToken);
        var output = (result.Stdout + result.Stderr).Trim();
        return (result.Ok && !output.Contains("error", StringComparison.OrdinalIgnoreCase), output);
    }

    /// <summary>A connected device's make, Android version, screen size, ABI, build and battery.</summary>
    public async Task<AdbDeviceDetails> GetDetailsAsync(string serial, CancellationToken cancellationToken = default)
    {
        var props = (await AdbAsync(["-s", serial, "shell", "getprop"], cancellationToken)).Stdout;
        var values = PropPattern().Matches(props).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        string? Prop(string key) => values.GetValueOrDefault(key) is { Length: > 0 } v ? v : null;

        var size = SizePattern().Match((await AdbAsync(["-s", serial, "shell", "wm", "size"], cancellationToken)).Stdout);
        var battery = LevelPattern().Match((await AdbAsync(["-s", serial, "shell", "dumpsys", "battery"], cancellationToken)).Stdout);
        return new AdbDeviceDetails(
            serial,
            Prop("ro.product.manufacturer"),
            Prop("ro.product.model"),
            Prop("ro.build.version.release"),
            Prop("ro.build.version.sdk"),
            size.Success ? size.Groups[1].Value : null,
            Prop("ro.product.cpu.abi"),
            Prop("ro.build.id"),
            battery.Success ? int.Parse(battery.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null);
    }

    private Task<ProcessResult> AdbAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        var adb = resolveAdb() ?? throw new BridaVan.Devices.Declarations.Provisioning.ToolMissingException(
            "adb", "adb", "Set ANDROID_HOME or BRIDAVAN_ADB_PATH, or press Set up on the device card.");
        return _run.RunAsync(adb, args, timeout: CommandTimeout, cancellationToken: cancellationToken);
    }

    [GeneratedRegex(@"(\w+):(\S+)")]
    private static partial Regex PairPattern();

    [GeneratedRegex(@"^\[([^\]]+)\]: \[([^\]]*)\]", RegexOptions.Multiline)]
    private static partial Regex PropPattern();

    [GeneratedRegex(@"(?:Override|Physical) size: (\d+x\d+)")]
    private static partial Regex SizePattern();

    [GeneratedRegex(@"level: (\d+)")]
    private static partial Regex LevelPattern();
}
