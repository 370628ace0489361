using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BridaVan.Telemetry;

/// <summary>
/// Derives a stable, anonymized device ID from the OS machine ID: the raw ID is
/// never exposed, only its keyed hash.
/// </summary>
internal static partial class DeviceId
{
    private const string AppId = "bridavan";

    // Resolved at most once per process, memoizing both success and failure: the
    // machine ID cannot change at runtime.
    private static readonly Lazy<string?> HashedId = new(ResolveHashedId);

    public static string? GetHashedId() => HashedId.Value;

    private static string? ResolveHashedId()
    {
        try
        {
            var machineId = GetMachineId();
            // The app ID is the HMAC message and the machine ID is the key, so the same machine
            // gives different hashes for different app IDs.
            return machineId is null ? null : Hash(machineId, AppId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keyed HMAC-SHA256 of the machine ID: one-way and app-scoped.
    /// </summary>
    internal static string Hash(string machineId, string appId) => Convert.ToHexStringLower(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(machineId), Encoding.UTF8.GetBytes(appId)));

    internal static string? GetMachineId()
    {
        string? raw = null;
        if (OperatingSystem.IsWindows())
        {
            raw = GetWindowsMachineGuid();
        }
        else if (OperatingSystem.IsLinux())
        {
            // The dbus path is tried first, and /etc/machine-id is the fallback when the first
            // file is missing, empty or unreadable.
            raw = ReadFirstLine("/var/lib/dbus/machine-id") ?? ReadFirstLine("/etc/machine-id");
        }
        else if (OperatingSystem.IsMacOS())
        {
            raw = GetMacIoPlatformUuid();
        }

        if (raw is null)
        {
            return null;
        }

        // Sanitizing can leave an empty string, for example a file of only whitespace, and that is
        // treated the same as no ID.
        var sanitized = Sanitize(raw);
        return sanitized.Length > 0 ? sanitized : null;
    }

    /// <summary>
    /// Strips every control and whitespace character from the ID.
    /// </summary>
    internal static string Sanitize(string id) => SanitizeRegex().Replace(id, "");

    [SupportedOSPlatform("windows")]
    private static string? GetWindowsMachineGuid()
    {
        try
        {
            const string key = @"SOFTWARE\Microsoft\Cryptography";
            // A missing key or value, or a non-string value, gives null.
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\" + key, "MachineGuid", null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadFirstLine(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var contents = File.ReadAllText(path).Trim();
            return contents.Length == 0 ? null : contents;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs `ioreg -rd1 -c IOPlatformExpertDevice` directly (no shell) and reads
    /// the IOPlatformUUID value.
    /// </summary>
    private static string? GetMacIoPlatformUuid()
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "ioreg",
                Arguments = "-rd1 -c IOPlatformExpertDevice",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            process.Start();
            // Standard output is read to the end before waiting, so a full pipe buffer cannot
            // block the child while the parent waits for it.
            var output = process.StandardOutput.ReadToEnd();
            // This bounds a hung ioreg to 5 seconds; the kill is needed because disposing the
            // Process does not end the child.
            if (!process.WaitForExit(5_000))
            {
                process.Kill(entireProcessTree: true);
                return null;
            }

            var match = IoPlatformUuidRegex().Match(output);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// This matches C0 controls, DEL, C1 controls and any Unicode whitespace.
    /// </summary>
    [GeneratedRegex(@"[\x00-\x1f\x7f-\x9f\s]")]
    private static partial Regex SanitizeRegex();

    /// <summary>
    /// Group 1 captures the quoted value after "IOPlatformUUID" =.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex IoPlatformUuidRegex();
}
