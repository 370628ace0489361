using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
///     One Android Virtual Device (AVD), driven through its provisioner.
/// </summary>
public sealed class AndroidEmulatorInstance : ProvisionedInstance
{
    /// <summary>
    /// Every lifecycle operation goes through this shared provisioner; the instance keeps no AVD
    /// state of its own.
    /// </summary>
    private readonly AndroidEmulatorProvisioner _provisioner;

    /// <summary>Creates an instance from a provided spec, before its AVD exists.</summary>
    internal AndroidEmulatorInstance(
        AndroidEmulatorProvisioner provisioner,
        ProvisionSpec spec,
        DeviceRef declared,
        CreatedBy createdBy,
        TimeProvider? clock = null)
        : base("android", spec, declared, createdBy, clock)
    {
        // This path starts before the AVD exists, so the first operation to run is Create.
        _provisioner = provisioner;
    }

    /// <summary>Creates an instance identity from an existing lease.</summary>
    internal AndroidEmulatorInstance(
        AndroidEmulatorProvisioner provisioner,
        ProvisionLease lease,
        TimeProvider? clock = null)
        : base(lease, clock)
    {
        // This path rebuilds an existing device from its lease, so its AVD may already exist.
        _provisioner = provisioner;
    }

    /// <summary>The operation set a single AVD offers.</summary>
    protected override IReadOnlyList<InstanceOperation> DeclaredOperations =>
        AndroidEmulatorInstanceOperations.All;

    /// <summary>Creates the AVD from its spec.</summary>
    protected override Task<string> CreateCoreAsync(
        ProvisionSpec spec,
        OperationPhases phases,
        CancellationToken cancellationToken)
        => _provisioner.CreateAsync(spec, phases, cancellationToken);

    /// <summary>Runs the emulator.</summary>
    protected override Task<InstanceExport> StartCoreAsync(
        DeviceRef.InstanceRef instance,
        ProvisionSpec spec,
        OperationPhases phases,
        CancellationToken cancellationToken)
        => _provisioner.StartAsync(instance, spec, phases, cancellationToken);

    /// <summary>Shuts the emulator down.</summary>
    protected override Task StopCoreAsync(
        DeviceRef.InstanceRef instance,
        OperationPhases phases,
        CancellationToken cancellationToken)
        => _provisioner.StopAsync(instance, phases, cancellationToken);

    /// <summary>Deletes the AVD.</summary>
    protected override Task DeleteCoreAsync(
        DeviceRef.InstanceRef instance,
        OperationPhases phases,
        CancellationToken cancellationToken)
        => _provisioner.DeleteAsync(instance, phases, cancellationToken);

    /// <summary>Reads the AVD's state.</summary>
    protected override Task<InstanceState> ReadCoreAsync(
        DeviceRef.InstanceRef instance,
        CancellationToken cancellationToken)
        => _provisioner.ReadAsync(instance, cancellationToken);

    /// <summary>The detail for the AVD.</summary>
    protected override Task<InstanceDetail> InspectCoreAsync(
        DeviceRef.InstanceRef instance,
        InstanceState state,
        CancellationToken cancellationToken)
        => _provisioner.InspectAsync(instance, state);

    /// <summary>Renames the AVD.</summary>
    protected override Task RenameCoreAsync(
        DeviceRef.InstanceRef instance,
        string newName,
        CancellationToken cancellationToken)
        => _provisioner.RenameAsync(instance, newName, cancellationToken);
}
