using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>The console channel: one implementation, owned by the tool.</summary>
    private IEmulatorConsoles Consoles => _sdk.Emulator.Consoles;
}
