using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.Adb;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>
    /// Waits for boot completion within the stage's bound; a boot that has already completed
    /// opens no stage.
    /// </summary>
    private async Task WaitForBootCompletedAsync(string serial, OperationPhases phases, CancellationToken cancellationToken)
    {
        // The first check runs before the stage opens, so a device that has already booted reports
        // no BootCompleted stage.
        if (await BootCompletedAsync(serial, cancellationToken))
        {
            return;
        }

        phases.Enter(AndroidEmulatorPhases.BootCompleted, serial);
        var deadline = DateTimeOffset.UtcNow + phases.Limit(AndroidEmulatorPhases.BootCompleted);
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(SettleDelay, cancellationToken);
            if (await BootCompletedAsync(serial, cancellationToken))
            {
                return;
            }
        }

        throw phases.TimedOut(AndroidEmulatorPhases.BootCompleted);
    }

    private async Task<AdbDeviceState?> DeviceStateAsync(string serial, CancellationToken cancellationToken)
    {
        var result = await RunAdbAsync(["devices"], cancellationToken);
        // A failed "adb devices" and an unlisted serial both come back as null. Callers treat the
        // two alike.
        return !result.Ok
            ? null
            : AdbService.ParseDevices(result.Stdout).FirstOrDefault(device => device.Serial == serial)?.State;
    }
}
