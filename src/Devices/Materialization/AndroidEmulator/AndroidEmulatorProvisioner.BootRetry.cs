namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>Pause before a crashed run is relaunched.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// The pause between transport polls and between boot-completion polls.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>Poll interval while waiting for a stopped emulator to exit.</summary>
    private static readonly TimeSpan ExitPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Longest adb may keep ignoring a named emulator before one idle-server restart — even when
    /// the start budget is longer.
    /// </summary>
    private static readonly TimeSpan AdbUnlistedLongest = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The divisor in AdbUnlistedBeforeRestart: the restart may come after a quarter of the adb
    /// stage's limit.
    /// </summary>
    private const int AdbUnlistedShareOfLimit = 4;

    /// <summary>Device definitions offered when avdmanager lists none.</summary>
    private static readonly IReadOnlyList<AndroidDeviceDefinition> CuratedDevices =
    [
        new("pixel_9_pro_xl", "Pixel 9 Pro XL"),
        new("pixel_9_pro", "Pixel 9 Pro"),
        new("pixel_9", "Pixel 9"),
        new("pixel_8_pro", "Pixel 8 Pro"),
        new("pixel_8", "Pixel 8"),
        new("pixel_7_pro", "Pixel 7 Pro"),
        new("pixel_7", "Pixel 7"),
        new("pixel_tablet", "Pixel Tablet"),
        new("medium_phone", "Medium Phone"),
        new("small_phone", "Small Phone"),
    ];

    /// <summary>Known-good images offered when there is neither a catalog nor an installed image;
    /// filtered to those that run on the host.</summary>
    private static readonly IReadOnlyList<AndroidSystemImage> CuratedSystemImages =
    [
        new("android-34", GoogleApis, AbiX64),
        new("android-34", "google_apis_playstore", AbiX64),
        new("android-34", GoogleApis, AbiArm64),
        new("android-34", "google_apis_playstore", AbiArm64),
        new("android-33", GoogleApis, AbiX64),
        new("android-33", GoogleApis, AbiArm64),
        new("android-31", GoogleApis, AbiX64),
    ];
}
