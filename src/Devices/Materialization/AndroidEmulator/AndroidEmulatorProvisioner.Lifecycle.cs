namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// What every launch of one boot shares: the AVD, whether it shows a window, and the binary
    /// it boots with.
    /// </summary>
    private readonly record struct EmulatorLaunch(
        string Avd,
        bool Headless,
        EmulatorBinary Emulator);
}
