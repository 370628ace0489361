using System.ComponentModel;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Where an Android device's JDK comes from, and where its adb is.
/// </summary>
[ConfigKey("android")]
[Scopes(
    PersistenceScope.Global,
    PersistenceScope.Machine,
    Default = PersistenceScope.Machine)]
public sealed record AndroidConfig : IConfigPart<SetupConfig>
{
    /// <summary>
    /// The JDK of the Android SDK setup: the one on this machine, or a private copy the setup
    /// downloaded.
    /// </summary>
    [Description("The JDK of the Android SDK setup: machine (this machine's Java) or downloaded.")]
    public JdkSource JdkSource { get; init; }

    /// <summary>
    /// An explicit path to the <c>adb</c> binary — for a machine whose Android SDK is somewhere
    /// setup does not look.
    /// Unset, adb is the one in the Android SDK, then a package manager's, then the one on
    /// <c>PATH</c>.
    /// </summary>
    [Description("The adb binary, instead of the one in the Android SDK, a package manager's or the one on PATH.")]
    [Env("BRIDAVAN_ADB_PATH")]
    public string? AdbPath
    {
        // A blank or whitespace value is stored as null, so an empty setting or environment
        // variable means unset, not a path of "".
        get;
        init => field = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>
/// The Android setup's share of the legacy <c>settings.json</c>.
///
/// <c>android.jdk_source</c> holds one of two values. <c>use_bundled_jdk</c> was the older way
/// of saying the same thing as <c>jdk_source=machine</c>, so a profile with only it migrates to
/// <see cref="JdkSource.Machine"/>; one with neither changes nothing.
/// </summary>
public sealed class AndroidLegacySettings : ILegacySettings, IConfigMigration<UserKeys>
{
    public Type Section => typeof(AndroidConfig);

    public IReadOnlyList<string> LocalKeys => ["android.jdk_source", "android.use_bundled_jdk"];

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        // "downloaded" is checked first and wins even when the older flag is also set.
        var jdkSource = await local.GetAsync("android.jdk_source");
        if (string.Equals(jdkSource, "downloaded", StringComparison.OrdinalIgnoreCase))
        {
            return new AndroidConfig { JdkSource = JdkSource.Downloaded };
        }

        // Only a literal "true", in any case, migrates to Machine; any other jdk_source value with
        // no true flag returns null, and nothing is written.
        var useBundled = await local.GetAsync("android.use_bundled_jdk");
        return string.Equals(useBundled, bool.TrueString, StringComparison.OrdinalIgnoreCase)
            ? new AndroidConfig { JdkSource = JdkSource.Machine }
            : null;
    }
}
