namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Settings keys for the Android toolchain.
/// </summary>
public static class AndroidSdkSettingsKeys
{
    /// <summary>
    /// The value written for <see cref="JdkSource"/> when the JDK is downloaded.
    /// </summary>
    public const string DownloadedValue = "downloaded";

    /// <summary>
    /// Holds a JdkSource value; DownloadedValue matches the JSON name of JdkSource.Downloaded.
    /// </summary>
    public const string JdkSource = "android.jdk_source";

    /// <summary>
    /// Retired setting key.
    /// </summary>
    public const string LegacyUseBundledJdk = "android.use_bundled_jdk";
}
