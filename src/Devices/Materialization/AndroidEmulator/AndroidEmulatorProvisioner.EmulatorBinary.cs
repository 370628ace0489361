namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// The emulator binary a run boots with, and what travelled with it: its directory, the SDK
    /// root above it, and the error of the Apple Silicon preparation, if any.
    /// </summary>
    private readonly record struct EmulatorBinary(
        string Exe,
        string? Dir,
        string? SdkRoot,
        string? SigningError);
}
