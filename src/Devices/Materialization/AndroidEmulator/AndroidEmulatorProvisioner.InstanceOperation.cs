using BridaVan.Devices.Declarations.Provisioning;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Deletes the named AVD after stopping it, then purges any partial directory the deletion left behind.
    /// </summary>
    /// <exception cref="InstanceResidueException">The removal left an unbootable emulator — it would otherwise stay listed, obstructing later creates.</exception>
    internal async Task DeleteAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        phases = PhasesOf(phases, AndroidEmulatorInstanceOperations.Delete, instanceHandle, null);
        // The emulator is stopped before avdmanager deletes the AVD, so files a running emulator
        // keeps open do not block the deletion.
        await StopAsync(instance, phases, cancellationToken);
        // An avdmanager failure here does not skip the purge below. This depends on
        // phases.RunAsync returning the result rather than throwing.
        await phases.RunAsync(
            AndroidEmulatorPhases.DeleteAvd,
            $"AVD {instanceHandle}",
            token => _sdk.Avdmanager.RunAsync(
                ["delete", "avd", "-n", instanceHandle],
                timeout: phases.Limit(AndroidEmulatorPhases.DeleteAvd),
                cancellationToken: token),
            cancellationToken);

        // avdmanager may leave the folder (locked files from the emulator's exit) and, after a
        // create that failed mid-way, a stub .ini with no folder at all — a ghost that still
        // lists and boots nothing. Purge independently of its verdict: dangling residue
        // outlives the attempt that produced it and fails later creates.
        if (PurgeAvdResidue(instanceHandle) is { } residue)
        {
            throw residue;
        }
    }
}
