using BridaVan.Devices.Declarations;
using static BridaVan.Devices.Declarations.DeviceRef;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary>
/// One iOS simulator's lifecycle; state tracking is left to the base class, and each core step
/// hands off to the shared provisioner.
/// </summary>
public sealed class IosSimulatorInstance : ProvisionedInstance
{
    private readonly IosSimulatorProvisioner _provisioner;

    /// <summary>
    /// Used for a new instance declared from a spec, before any simulator exists.
    /// </summary>
    internal IosSimulatorInstance(IosSimulatorProvisioner provisioner, ProvisionSpec spec, DeviceRef declared, CreatedBy createdBy, TimeProvider? clock = null)
        : base("ios", spec, declared, createdBy, clock) =>
        _provisioner = provisioner;

    /// <summary>
    /// Used to reattach to an instance already recorded in a lease.
    /// </summary>
    internal IosSimulatorInstance(IosSimulatorProvisioner provisioner, BridaVan.Devices.Declarations.Provisioning.ProvisionLease lease, TimeProvider? clock = null)
        : base(lease, clock) =>
        _provisioner = provisioner;

    /// <summary>
    /// Must match the spec's DeclaredOperations, which reads the same list.
    /// </summary>
    protected override IReadOnlyList<InstanceOperation> DeclaredOperations => IosSimulatorInstanceOperations.All;

    protected override Task<string> CreateCoreAsync(ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.CreateAsync(spec, phases, cancellationToken);

    protected override Task<InstanceExport> StartCoreAsync(InstanceRef instance, ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.StartAsync(instance, spec, phases, cancellationToken);

    protected override Task StopCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.StopAsync(instance, phases, cancellationToken);

    protected override Task DeleteCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.DeleteAsync(instance, phases, cancellationToken);

    protected override Task<InstanceState> ReadCoreAsync(InstanceRef instance, CancellationToken cancellationToken)
        => _provisioner.ReadAsync(instance, cancellationToken);

    protected override Task RenameCoreAsync(InstanceRef instance, string newName, CancellationToken cancellationToken)
        => _provisioner.RenameAsync(instance, newName, cancellationToken);
}
