using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary>The iOS Simulator instance's operations, shared by the spec (its <c>DeclaredOperations</c>) and <see cref="IosSimulatorInstance"/>.</summary>
public static class IosSimulatorInstanceOperations
{
    /// <summary>
    /// Allowed lists the states the operation may start from, Target the state while it runs,
    /// DoneFrom the states that count as finished.
    /// </summary>
    public static InstanceOperation Create { get; } = new(
        Id: "create",
        Label: "Create simulator",
        Blurb: "Create the simulator from its device type and runtime.",
        Icon: "plus",
        IsDestructive: false,
        From: [InstanceState.Missing],
        Transition: InstanceState.Creating,
        To: [InstanceState.Off],
        Phases: [IosSimulatorPhases.Create]);

    /// <summary>
    /// Only an Off simulator can be booted; a boot that reaches Running is done.
    /// </summary>
    public static InstanceOperation Start { get; } = new(
        Id: "start",
        Label: "Boot simulator",
        Blurb: "Boot the simulator.",
        Icon: "play",
        IsDestructive: false,
        From: [InstanceState.Off],
        Transition: InstanceState.Starting,
        To: [InstanceState.Running],
        Phases: [IosSimulatorPhases.Boot]);

    /// <summary>
    /// Shutting down leaves the simulator in Off with its data kept, so it can be booted again.
    /// </summary>
    public static InstanceOperation Stop { get; } = new(
        Id: "stop",
        Label: "Shut down simulator",
        Blurb: "Shut the simulator down. Its data stays.",
        Icon: "square",
        IsDestructive: false,
        From: [InstanceState.Running],
        Transition: InstanceState.Stopping,
        To: [InstanceState.Off],
        Phases: [IosSimulatorPhases.Shutdown]);

    /// <summary>
    /// The only destructive operation; a Failed simulator can still be deleted, and reaching
    /// Missing lets Create run again.
    /// </summary>
    public static InstanceOperation Delete { get; } = new(
        Id: "delete",
        Label: "Delete simulator",
        Blurb: "Delete the simulator and everything stored on it.",
        Icon: "trash-2",
        IsDestructive: true,
        From: [InstanceState.Off, InstanceState.Failed],
        Transition: InstanceState.Deleting,
        To: [InstanceState.Missing],
        Phases: [IosSimulatorPhases.Delete]);

    /// <summary>
    /// Shared by IosProvisionSpec and IosSimulatorInstance so both always offer the same four
    /// operations.
    /// </summary>
    public static IReadOnlyList<InstanceOperation> All { get; } = [Create, Start, Stop, Delete];
}
