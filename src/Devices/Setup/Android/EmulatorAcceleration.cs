namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Whether this host can accelerate the Android emulator: the host's own verdict (KVM on Linux,
/// the Hypervisor framework on macOS, WHPX from <see cref="WindowsVirtualizationFacts"/> on
/// Windows), and the reading of the emulator's <c>-accel-check</c>.
/// </summary>
public sealed class EmulatorAcceleration(WindowsVirtualizationFacts? windows = null)
{
    /// <summary>The host's verdict, before the emulator is asked.</summary>
    public AccelerationVerdict HostVerdict
    {
        get
        {
            if (OperatingSystem.IsLinux())
                return File.Exists("/dev/kvm") ? AccelerationVerdict.Usable : AccelerationVerdict.Unusable;
            if (OperatingSystem.IsMacOS())
                return AccelerationVerdict.Usable;
            if (windows is null)
                return AccelerationVerdict.Unknown;
            if (windows.WhpxUsable is { } whpx)
                return whpx ? AccelerationVerdict.Usable : AccelerationVerdict.Unusable;
            return windows.HypervisorPresent || windows.VmxOrSvm ? AccelerationVerdict.Unknown : AccelerationVerdict.Unusable;
        }
    }

    /// <summary>
    /// True when <c>emulator -accel-check</c> found a usable accelerator: it exits with 0 and says
    /// "… is installed and usable".
    /// </summary>
    public static bool AccelCheckSaysUsable(ProcessResult result)
        => result.Ok && (result.Stdout + result.Stderr).Contains("usable", StringComparison.OrdinalIgnoreCase)
                     && !(result.Stdout + result.Stderr).Contains("not usable", StringComparison.OrdinalIgnoreCase);
}
