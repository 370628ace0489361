using BridaVan.Devices.Setup;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    private Task<ProcessResult> RunAdbAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
        => _sdk.PlatformTools.RunAdbAsync(args, cancellationToken);

    /// <summary>
    /// These serials feed the before and after comparison that identifies a launch's own emulator.
    /// </summary>
    private Task<IReadOnlyList<string>> RunningEmulatorSerialsAsync(CancellationToken cancellationToken)
        => _sdk.Emulator.RunningSerialsAsync(cancellationToken);
}
