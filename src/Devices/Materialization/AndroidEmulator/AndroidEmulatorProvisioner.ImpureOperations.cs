using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Setup.Android;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>Stops the named AVD's emulator: <c>adb emu kill</c>, falling back to the
    /// emulator's console. Ok when it was not running.</summary>
    internal async Task StopAsync(
        InstanceRef instance,
        OperationPhases? phases = null,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        phases = PhasesOf(phases, AndroidEmulatorInstanceOperations.Stop, instanceHandle, null);
        // A failed lookup counts as not running. Stopping, and the delete built on it, therefore
        // go ahead without adb.
        var serial = await RunningSerialOrNullAsync(instanceHandle, cancellationToken);
        if (serial is null)
        {
            return; // already stopped (or its AVD doesn't exist): nothing to do
        }

        /* `adb emu kill` is the fast path; on its failure the console port the serial names gets the kill. */
        phases.Enter(AndroidEmulatorPhases.Exit, serial);
        // The console fallback is used only when adb fails and the serial names a console port.
        if (!(await RunAdbAsync(["-s", serial, "emu", "kill"], cancellationToken)).Ok &&
            RunningEmulator.ConsolePortOf(serial) is { } port)
        {
            await Consoles.KillAsync(port, cancellationToken);
        }

        // Sending the kill is not taken as proof. The stop completes only once no serial answers
        // for the AVD, within the Exit stage's limit.
        var deadline = DateTimeOffset.UtcNow + phases.Limit(AndroidEmulatorPhases.Exit);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await RunningSerialOrNullAsync(instanceHandle, cancellationToken) is null)
            {
                return;
            }

            await Task.Delay(ExitPollInterval, cancellationToken);
        }

        throw phases.TimedOut(AndroidEmulatorPhases.Exit);
    }

    /// <summary>The instance's serial when running, <c>null</c> when not; a failed lookup
    /// counts as not running.</summary>
    private async Task<string?> RunningSerialOrNullAsync(string avd, CancellationToken cancellationToken)
    {
        try
        {
            return await SerialForAvdAsync(avd, cancellationToken);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return null; // the lookup failed: treated as not running
        }
    }

    /// <summary>Renames the named AVD, stopping its emulator first.</summary>
    /// <remarks>
    /// Success is confirmed, not inferred: the renamed AVD must be listed afterwards.
    /// </remarks>
    internal async Task RenameAsync(
        InstanceRef instance,
        string newName,
        CancellationToken cancellationToken = default)
    {
        var instanceHandle = IdOf(instance);
        // Renaming to the same name returns before the stop, so the emulator keeps running.
        if (string.Equals(instanceHandle, newName, StringComparison.Ordinal))
        {
            return;
        }

        await StopAsync(instance, cancellationToken: cancellationToken);
        var moved = await _sdk.Avdmanager.RunAsync(
            ["move", "avd", "-n", instanceHandle, "-r", newName],
            cancellationToken: cancellationToken);
        // An avdmanager success whose new name is not listed also throws. In that case the exit
        // code is left null.
        if (!moved.Ok || !await AvdExistsAsync(newName, cancellationToken))
        {
            throw new ToolFailedException(
                ProviderId,
                AvdmanagerName,
                moved.Ok ? null : moved.ExitCode,
                $"Couldn't rename the emulator '{instanceHandle}' to '{newName}'. Check that no other emulator has that name, then try again.",
                AndroidSdk.MeaningfulOutput(moved));
        }
    }
}
