using BridaVan.Drivers;
using BridaVan.Drivers.Provisioning;

namespace BridaVan.DeviceManagement;

/// <summary>
/// One device session's full state — the connection (<see cref="Connection"/>), the provider's report of the machine underneath it (<see cref="Machine"/>), the step
/// provisioning is on (<see cref="Phase"/>), and a summary of what the machine reported (<see cref="Detail"/>). Every UI renders this
/// through <see cref="DeviceDisplay"/>.
/// </summary>
/// <param name="Connection">Whether a session exists and where it's going. The device UI states this and only this in its session badge; the machine's own state is stated separately in the machine badge.</param>
/// <param name="Machine">
/// The reported state of the provider's machine for this device (VM / container / instance / emulator), or <c>null</c> when nothing
/// has been observed yet. Surfaced in the machine badge and <see cref="DeviceDisplay.MachineTooltip"/>.
/// </param>
/// <param name="Phase">
/// The step an in-flight create/connect is on; <c>null</c> outside a launch.
/// </param>
/// <param name="Detail">
/// The machine's latest report, summarised, or <c>null</c> — see <see cref="DeviceDisplay.MachineTooltip"/>.
/// </param>
public sealed record DeviceState(
    DeviceConnectionState Connection,
    MachineState? Machine = null,
    ProvisionProgress? Phase = null,
    MachineDetail? Detail = null)
{
    /// <summary>The machine transition — <c>Creating</c> / <c>Starting</c> / <c>Stopping</c> / <c>Terminating</c> — when
    /// that's what <see cref="Machine"/> reports, else <c>null</c>. Drives the busy state of the round button (<see cref="Busy"/>).</summary>
    public MachineState? MachineTransition => Machine is MachineState.Creating or MachineState.Starting or MachineState.Stopping or MachineState.Terminating
        ? Machine
        : null;

    /// <summary>
    /// True while the machine is in a transition (creating, starting, stopping or terminating).
    /// </summary>
    public bool Busy => MachineTransition is not null;

    /// <summary>True when the session is up and ready (<see cref="DeviceConnectionState.Connected"/>).</summary>
    public bool IsConnected => Connection == DeviceConnectionState.Connected;

    /// <summary>True when the last attempt failed (<see cref="DeviceConnectionState.Failed"/>).</summary>
    public bool HasFailed => Connection == DeviceConnectionState.Failed;
}
