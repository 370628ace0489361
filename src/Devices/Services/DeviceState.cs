using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Services;

namespace BridaVan.Devices.Services;

/// <summary>
/// One profile's resolved state — data, not a thrown type.
/// <para>
/// <see cref="Connection"/> is the single grid-row state; <see cref="Instance"/> is the orthogonal
/// instance facet (null when not a managed device); <see cref="Detail"/> carries the facet's
/// supporting readings verbatim. <see cref="ControllerRestart"/> and
/// <see cref="EnvironmentInFlight"/> surface the two reader operations that have no machine.
/// </para>
/// </summary>
public sealed record DeviceState(
    DeviceConnectionState Connection,
    InstanceState? Instance = null,
    ProvisionProgress? Phase = null,
    InstanceDetail? Detail = null,
    ControllerRestartPhase? ControllerRestart = null,
    string? EnvironmentInFlight = null)
{
    /// <summary>
    /// The connection states that count as a wire operation in flight; WaitingForInstance and
    /// RestartingController are included so the row reads as busy during those as well.
    /// </summary>
    private static readonly DeviceConnectionState[] WireInFlight =
    [
        DeviceConnectionState.Connecting,
        DeviceConnectionState.Reconnecting,
        DeviceConnectionState.Disconnecting,
        DeviceConnectionState.WaitingForInstance,
        DeviceConnectionState.RestartingController,
    ];

    /// <summary>Whether a wire operation (connect / reconnect / disconnect) is in flight.</summary>
    public bool IsWireInFlight => WireInFlight.Contains(Connection);

    /// <summary>
    /// The instance facet's current transitional state, else null.
    /// </summary>
    public InstanceState? InstanceTransition => Instance is InstanceState.Initializing or InstanceState.Resuming or InstanceState.ShuttingDown or InstanceState.DryingOut ? Instance : null;

    /// <summary>
    /// Only Connected counts here; NotReady holds a connection but is not connected (see
    /// HoldsConnection).
    /// </summary>
    public bool IsConnected => Connection == DeviceConnectionState.Connected;

    public bool HoldsConnection => Connection is DeviceConnectionState.Connected or DeviceConnectionState.NotReady;

    public bool HasFailed => Connection == DeviceConnectionState.Failed;

    /// <summary>Whether the wire, the instance or an environment is mid-change.</summary>
    public bool Busy => IsWireInFlight || InstanceTransition is not null || EnvironmentInFlight is not null;
}
