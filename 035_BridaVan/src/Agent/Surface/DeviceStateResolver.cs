using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Agent.Surface;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Device;
using System.Diagnostics.CodeAnalysis;

namespace BridaVan.Agent.Surface;

/// <summary>
/// The surface's live state accessor: folds the things only the surface can see into the
/// truthful view of one device — has <see cref="SurfaceService"/> an open session, is there a
/// connect in flight, did one fail. <see cref="MaterializationService.RegisterState"/> hands
/// <see cref="ResolveState"/> to the engine's <see cref="DeviceInfo.State"/>, so device status
/// stops reading "Offline" for a connected device just because the CLI can't see the session.
/// </summary>
/// <remarks>
/// Composes the two seams rather than replacing them: provisioning stays the source of a
/// running instance's machine state (acquiring / booting / restarting / …), the session's
/// lifecycle stream stays the source of transient checks, and this joins them. Keeping the
/// per-session event seam intact is what let the provisioning RPCs move behind the facade
/// without losing progress-line fidelity.
/// </remarks>
public sealed class DeviceStateResolver {
    /// <summary>
    /// The provisioning and restart services may be absent. Each lookup then yields null and the
    /// connection falls back to session facts.
    /// </summary>
    private readonly SurfaceService _surface;
    private readonly MaterializationService? _provisioning;
    private readonly ControllerRestartService? _controllerRestart;

    public DeviceStateResolver(SurfaceService surface, MaterializationService? provisioning = null,
        ControllerRestartService? controllerRestart = null) {
        _surface = surface;
        _provisioning = provisioning;
        _controllerRestart = controllerRestart;
    }

    /// <summary>
    /// The state a device shows right now. <see cref="DeviceState.Machine"/> and
    /// <see cref="DeviceState.Phase"/> stay the provisioning machine's own answer — the
    /// resolved <see cref="DeviceState.Connection"/> is what a wall over them reads, and the
    /// machine value survives verbatim on its carrier for renderers that know what
    /// <see cref="InstanceState.Restarting"/> means.
    /// </summary>
    public DeviceState Resolve(Profile profile) {
        // Only a device profile with Provision set consults provisioning, so environments and
        // unprovisioned devices carry null machine and phase.
        var provisioned = profile is DeviceProfile { Provision: not null };
        var instance = provisioned ? _provisioning?.InstanceFor(profile.Id) : null;
        var machine = instance is not null ? Shown(instance) : null;
        // The restart phase is looked up for every profile, provisioned or not.
        var restart = _controllerRestart?.PhaseFor(profile.Id);
        return new DeviceState(
            ResolveConnection(profile.Id, machine, restart),
            machine,
            provisioned ? _provisioning?.PhaseFor(profile.Id) : null,
            instance?.Detail,
            restart
        );
    }

    /// <summary>
    /// What a device is <i>doing</i> as opposed to where its instance machine sits: a running
    /// operation outranks the resting state, which is what makes "Deleting" legible instead of
    /// leaving the machine's "Stopped" to read as a cold <c>Offline</c>.
    /// </summary>
    private static InstanceState? Shown(IInstance instance) =>
        instance.CurrentOperation?.Transition
        ?? (instance.ObservedAt is not null ? instance.State : null);

    /// <summary>
    /// The resolved picture. Operations outrank the facts they produce — a new session is not
    /// "connected" while a replacement is being opened — and both outrank the machine's
    /// resting state, which is exactly why "Stopped" used to claim the device was off while
    /// the surface had a live session open to it.
    /// </summary>
    private DeviceConnectionState ResolveConnection(string profileId, InstanceState? machine, ControllerRestartPhase? restart) {
        // A controller restart outranks every session operation and any error, so a device
        // mid-restart never reads Failed or Connecting.
        if (restart is not null) {
            return DeviceConnectionState.ControllerRestarting;
        }
        switch (_surface.OperationFor(profileId)) {
            case DeviceOperation.Connecting:
                // A connect stalled on the machine waiting for the user to unlock shows as
                // AwaitingUnlock, and Replacing below follows the same rule.
                return machine == InstanceState.WaitsForUserReadiness
                    ? DeviceConnectionState.AwaitingUnlock
                    : DeviceConnectionState.Connecting;
            case DeviceOperation.Deprovisioning:
                return DeviceConnectionState.Removing;
            case DeviceOperation.Replacing:
                return machine == InstanceState.WaitsForUserReadiness
                    ? DeviceConnectionState.AwaitingUnlock
                    : DeviceConnectionState.Reconnecting;
        }

        // An open session that is not yet ready falls through to the error check, so it reads
        // Unconnected or Failed, never Connected.
        var session = _surface.TryGetActiveSession(profileId);
        if (session is { IsReady: true }) {
            return DeviceConnectionState.Connected;
        }
        // Only a recorded connect error yields Failed. With no session, no operation and no error,
        // the device is Unconnected.
        return _surface.LastConnectError(profileId) is not null
            ? DeviceConnectionState.Failed
            : DeviceConnectionState.Unconnected;
    }
}
