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
        Description: "Create the simulator from its device type and runtime.",
        Icon: "plus",
        Destructive: false,
        Allowed: [InstanceState.Missing],
        Target: InstanceState.Creating,
        DoneFrom: [InstanceState.Off],
        Phases: [IosSimulatorPhases.Create]);

    /// <summary>
    /// Only an Off simulator can be booted; a boot that reaches Running is done.
    /// </summary>
    public static InstanceOperation Start { get; } = new(
        Id: "start",
        Label: "Boot simulator",
        Description: "Boot the simulator.",
        Icon: "play",
        Destructive: false,
        Allowed: [InstanceState.Off],
        Target: InstanceState.Starting,
        DoneFrom: [InstanceState.Running],
        Phases: [IosSimulatorPhases.Boot]);

    /// <summary>
    /// Shutting down leaves the simulator in Off with its data kept, so it can be booted again.
    /// </summary>
    public static InstanceOperation Stop { get; } = new(
        Id: "stop",
        Label: "Shut down simulator",
        Description: "Shut the simulator down. Its data stays.",
        Icon: "square",
        Destructive: false,
        Allowed: [InstanceState.Running],
        Target: InstanceState.Stopping,
        DoneFrom: [InstanceState.Off],
        Phases: [IosSimulatorPhases.Shutdown]);

    /// <summary>
    /// The only destructive operation; a Failed simulator can still be deleted, and reaching
    /// Missing lets Create run again.
    /// </summary>
    public static InstanceOperation Delete { get; } = new(
        Id: "delete",
        Label: "Delete simulator",
        Description: "Delete the simulator and everything stored on it.",
        Icon: "trash-2",
        Destructive: true,
        Allowed: [InstanceState.Off, InstanceState.Failed],
        Target: InstanceState.Deleting,
        DoneFrom: [InstanceState.Missing],
        Phases: [IosSimulatorPhases.Delete]);

    /// <summary>
    /// Shared by IosProvisionSpec and IosSimulatorInstance so both always offer the same four
    /// operations.
    /// </summary>
    public static IReadOnlyList<InstanceOperation> All { get; } = [Create, Start, Stop, Delete];
}
