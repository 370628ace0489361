using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Services;

/// <summary>
/// The UI state resolver over the device core. It overlays the outcomes the orchestrators
/// record — the instance's current operation for a managed profile's instance + pipeline, the
/// driver service's operation markers for connect/disconnect and the controller restart — and
/// owns no state of its own. Reading never creates an instance: a profile's instance is looked
/// up and its <c>CurrentOperation</c> read.
/// </summary>
public sealed class DeviceStateResolver
{
    private readonly DriverService _surface;
    private readonly MaterializationService? _provisioning;
    private readonly ControllerRestartService? _controllerRestart;

    public DeviceStateResolver(
        DriverService surface,
        MaterializationService? provisioning = null,
        ControllerRestartService? controllerRestart = null)
    {
        _surface = surface;
        _provisioning = provisioning;
        _controllerRestart = controllerRestart;
    }

    public DeviceState Resolve(Profile profile)
    {
        // A non-device profile, such as an environment, is never managed and so never has an
        // instance facet.
        var device = profile as DeviceProfile;
        bool isManaged = device?.Provision is not null;
        // Only a profile with a Provision spec is looked up; with no MaterializationService
        // registered every instance reads as null.
        IInstance? instance = isManaged ? _provisioning?.InstanceFor(profile.Id) : null;
        InstanceState? instanceState = instance is {} i ? Shown(i) : null;
        ControllerRestartPhase? restart = _controllerRestart?.PhaseFor(profile.Id);

        return new DeviceState(
            Connection: ResolveConnection(profile.Id, instanceState, restart),
            Instance: instanceState,
            Phase: isManaged ? _provisioning?.PhaseFor(profile.Id) : null,
            Detail: instance?.Detail,
            ControllerRestart: restart,
            EnvironmentInFlight: _surface.EnvironmentInFlightOf(profile.Id)?.Name);
    }

    /// <summary>
    /// The instance's current operation's transition, else the settled state — null before the
    /// instance has been observed.
    /// </summary>
    private static InstanceState? Shown(IInstance instance)
    {
        // A still-recorded operation is a transition mid-flight.
        InstanceOperation? op = instance.CurrentOperation;
        // An operation in progress wins over the last settled state.
        if (op is not null)
        {
            return op.Transition;
        }

        // A settled State is shown only once the instance has been observed; before that the facet
        // is null.
        return instance.ObservedAt is not null ? instance.State : null;
    }

    /// <summary>
    /// Precedence: a recorded controller restart, then a driver-service wire operation, then the
    /// settled connection.
    /// </summary>
    private DeviceConnectionState ResolveConnection(
        string profileId, InstanceState? machine, ControllerRestartPhase? restart)
    {
        // While a controller restart is recorded, the connection cell reads its phase.
        if (restart is not null)
        {
            return DeviceConnectionState.RestartingController;
        }

        DeviceOperation? current = _surface.OperationFor(profileId);
        if (current is DeviceOperation.Connecting or DeviceOperation.Reconnecting or DeviceOperation.Disconnecting)
        {
            // The driver service is composing a wire action while the instance is still coming up.
            if (current is not DeviceOperation.Disconnecting && machine is InstanceState.Resuming)
            {
                // Only connect and reconnect wait for a resuming instance; a disconnect is
                // reported as Disconnecting regardless.
                return DeviceConnectionState.WaitingForInstance;
            }
            return current switch
            {
                DeviceOperation.Disconnecting => DeviceConnectionState.Disconnecting,
                DeviceOperation.Reconnecting => DeviceConnectionState.Reconnecting,
                _ => DeviceConnectionState.Connecting,
            };
        }

        return SettledConnection(profileId);
    }

    private DeviceConnectionState SettledConnection(string profileId)
    {
        DeviceConnection? connection = _surface.TryGetConnection(profileId);
        if (connection is not null)
        {
            // Ready wins over active; a connection that is neither falls through to the last-error
            // check below.
            if (connection.IsReady)
            {
                return DeviceConnectionState.Connected;
            }

            // A connection exists but is not (yet) ready.
            if (connection.IsActive)
            {
                return DeviceConnectionState.NotReady;
            }
        }

        // With no usable connection, a recorded last connect error reads as Failed, otherwise
        // NotConnected.
        return _surface.LastConnectError(profileId) is not null
            ? DeviceConnectionState.Failed
            : DeviceConnectionState.NotConnected;
    }
}
