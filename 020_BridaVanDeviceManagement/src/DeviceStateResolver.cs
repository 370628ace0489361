using BridaVan.DeviceManagement.Provisioning;
using BridaVan.Drivers;
using BridaVan.Drivers.Provisioning;

namespace BridaVan.DeviceManagement;

public sealed class DeviceStateResolver(
    SurfaceService surface,
    ProvisioningService? provisioning = null
) {
    public DeviceState Resolve(DeviceProfile profile) {
        var isProvisioned = profile.Provision is not null;
        // Machine state, phase and detail stay null without Provision or a provisioning service.
        var machine = isProvisioned ? provisioning?.MachineStateFor(profile.Id) : null;
        return new DeviceState(
            ResolveConnection(profile.Id, machine),
            machine,
            isProvisioned ? provisioning?.PhaseFor(profile.Id) : null,
            isProvisioned ? provisioning?.DetailFor(profile.Id) : null
        );
    }

    private DeviceConnectionState ResolveConnection(string profileId, MachineState? machine) {
        var operation = surface.OperationFor(profileId);
        // An in-flight operation outranks session and stored error, which are checked only when
        // idle.
        switch (operation) {
            case DeviceOperation.Connecting:
            case DeviceOperation.Reconnecting: {
                // While the cloud machine is still provisioning, connect and reconnect report
                // WaitingForMachine.
                if (machine == MachineState.Provisioning)
                    return DeviceConnectionState.WaitingForMachine;
                return operation == DeviceOperation.Connecting
                    ? DeviceConnectionState.Connecting
                    : DeviceConnectionState.Reconnecting;
            }

            case DeviceOperation.Disconnecting:
                return DeviceConnectionState.Disconnecting;
        }

        var session = surface.TryGetActiveSession(profileId);
        // A session that is not ready counts as none.
        if (session is { IsReady: true })
            return DeviceConnectionState.Connected;
        if (surface.LastConnectError(profileId) is not null)
            return DeviceConnectionState.Failed;
        return DeviceConnectionState.NotConnected;
    }
}
