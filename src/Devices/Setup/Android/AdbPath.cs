using BridaVan.Configuration;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Resolves the <c>adb</c> binary — the author's configured path, the Android SDK's, a
/// package manager's, the one on <c>PATH</c>.
/// </summary>
public static class AdbPath
{
    private const string PlatformToolsDir = "platform-tools";

    /// <summary>
    /// The adb path the author configured in <c>android.yml</c>, or null for none.
    /// </summary>
    public static string? ConfiguredIn(IConfigService? config) =>
        config?.Get<AndroidConfig>().AdbPath;

    /// <summary>
    /// <paramref name="configured"/> when it names a binary, the Android SDK's
    /// <c>platform-tools</c> adb, the adb a package manager put somewhere known, or the adb a
    /// host's PATH resolves to.
    /// </summary>
    public static string? Resolve(string? configured)
    {
        // On Windows the binary name carries .exe, and that name is used for every candidate
        // below.
        var exe = OperatingSystem.IsWindows() ? "adb.exe" : "adb";

        // A configured path that does not exist is ignored, and the search falls through to the
        // other sources instead of failing.
        if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
        {
            return configured;
        }

        // The first SDK root that has platform-tools/adb wins, in the order CandidateSdkRoots
        // gives them.
        var fromSdk = AndroidSdk.CandidateSdkRoots()
            .Select(sdk => Path.Combine(sdk, PlatformToolsDir, exe))
            .FirstOrDefault(File.Exists);
        if (fromSdk is not null)
        {
            return fromSdk;
        }

        // The SDK's platform-tools is the obvious home, but a package manager's adb is as good —
        // the one at a known location outright, the one on the PATH otherwise.
        return PackageManagerLocations().FirstOrDefault(File.Exists) ?? FindOnPath(exe);
    }

    /// <summary>
    /// Where a package manager puts its adb on this OS family — found there before walking
    /// the PATH, which on a GUI-launched host is the service's own and not the author's.
    /// </summary>
    private static string[] PackageManagerLocations()
    {
        if (OperatingSystem.IsMacOS())
        {
            return
            [
                "/opt/homebrew/bin/adb",  // Homebrew on an Apple-silicon Mac
                "/usr/local/bin/adb",     // Homebrew on an Intel Mac
            ];
        }

        if (OperatingSystem.IsLinux())
        {
            return
            [
                "/usr/bin/adb",           // the distro's package manager
            ];
        }

        // On Windows the search goes straight from the SDK to the PATH.
        return [];   // Windows has no single package-manager home for platform-tools
    }

    private static string? FindOnPath(string exe)
    {
        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVariable))
        {
            return null;
        }

        // Empty entries are dropped, so a doubled separator does not turn into a lookup in the
        // working directory.
        foreach (var dir in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
