using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
///     The phases an emulator device's operations pass through, in the order a caller sees them.
/// </summary>
public static class AndroidEmulatorPhases
{
    /// <summary>Waiting for the system image download.</summary>
    private const int DefaultDownloadMinutes = 30;

    /// <summary>Waiting for the SDK to create or delete the AVD.</summary>
    private const int DefaultAvdmanagerMinutes = 3;

    /// <summary>Waiting for the emulator process to launch.</summary>
    private const int DefaultLaunchMinutes = 2;

    /// <summary>Waiting for the device to become visible to adb.</summary>
    private const int DefaultAdbOnlineMinutes = 2;

    /// <summary>Waiting for boot completion.</summary>
    private const int DefaultBootCompletedMinutes = 8;

    /// <summary>Waiting for the emulator to exit.</summary>
    private const int DefaultExitSeconds = 20;

    /// <summary>Downloading the system image.</summary>
    public static InstancePhase Download { get; } = new(
        "download",
        "Downloading system image…",
        TimeSpan.FromMinutes(DefaultDownloadMinutes),
        "Check the network connection and the proxy in Settings.");

    /// <summary>
    /// Shares the id "avd" and the timeout with DeleteAvd; the two are never in the same operation,
    /// so the id stays unique within each one.
    /// </summary>
    public static InstancePhase CreateAvd { get; } = new(
        "avd",
        "Creating…",
        TimeSpan.FromMinutes(DefaultAvdmanagerMinutes));

    /// <summary>The phase the emulator is being launched in.</summary>
    public static InstancePhase Launch { get; } = new(
        "launch",
        "Launching emulator…",
        TimeSpan.FromMinutes(DefaultLaunchMinutes),
        "Check that hardware virtualization is enabled and that no other emulator holds the AVD.");

    /// <summary>Waiting for adb to reach the emulator.</summary>
    public static InstancePhase AdbOnline { get; } = new(
        "adbOnline",
        "Waiting for adb…",
        TimeSpan.FromMinutes(DefaultAdbOnlineMinutes),
        "adb could not reach the emulator, even after a start without its saved state. Restart the adb server, or delete and recreate the AVD.");

    /// <summary>
    /// Gets the longest default timeout after Download, 8 minutes, because a cold boot can be slow;
    /// on timeout the hint says the device may still finish booting.
    /// </summary>
    public static InstancePhase BootCompleted { get; } = new(
        "bootCompleted",
        "Booting…",
        TimeSpan.FromMinutes(DefaultBootCompletedMinutes),
        "It may still be coming up. Press Start again once its window shows the home screen.");

    /// <summary>Waiting for the emulator to shut down.</summary>
    public static InstancePhase Exit { get; } = new(
        "exit",
        "Stopping emulator…",
        TimeSpan.FromSeconds(DefaultExitSeconds),
        "Close the emulator window, or end its qemu process, then try again.");

    /// <summary>
    /// Same id and the same 3-minute limit as CreateAvd, since avdmanager does both jobs; it runs
    /// after Exit, so a running emulator has been shut down before its AVD is removed.
    /// </summary>
    public static InstancePhase DeleteAvd { get; } = new(
        "avd",
        "Deleting AVD…",
        TimeSpan.FromMinutes(DefaultAvdmanagerMinutes));
}
