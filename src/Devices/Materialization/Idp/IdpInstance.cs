using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// One IDP cloud-VM instance; every lifecycle operation is delegated to the <see cref="IdpProvisioner"/>.
/// </summary>
public sealed class IdpInstance : ProvisionedInstance
{
    /// <summary>
    /// Holds no VM state of its own; every lifecycle call goes through this shared provisioner.
    /// </summary>
    private readonly IdpProvisioner _provisioner;

    /// <summary>
    /// Used for a fresh instance that has not been created yet; the "idp" key tags it for the base
    /// class.
    /// </summary>
    internal IdpInstance(IdpProvisioner provisioner, ProvisionSpec spec, DeviceRef declared,
        CreatedBy createdBy, TimeProvider? clock = null)
        : base("idp", spec, declared, createdBy, clock)
    {
        _provisioner = provisioner;
    }

    /// <summary>
    /// Used to reattach to an existing VM from a stored lease, so the spec and creator come from
    /// the lease.
    /// </summary>
    internal IdpInstance(IdpProvisioner provisioner, ProvisionLease lease, TimeProvider? clock = null)
        : base(lease, clock)
    {
        _provisioner = provisioner;
    }

    /// <summary>
    /// Exposes the shared list, so every instance declares the same four operations.
    /// </summary>
    protected override IReadOnlyList<InstanceOperation> DeclaredOperations => IdpInstanceOperations.All;

    /// <summary>
    /// The returned string becomes the instance identity used by the later start, stop and delete
    /// calls.
    /// </summary>
    protected override Task<string> CreateCoreAsync(ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.CreateAsync(spec, phases, cancellationToken);

    protected override Task<InstanceExport> StartCoreAsync(InstanceRef instance, ProvisionSpec spec, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.StartAsync(instance, spec, phases, cancellationToken);

    protected override Task StopCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.StopAsync(instance, phases, cancellationToken);

    protected override Task DeleteCoreAsync(InstanceRef instance, OperationPhases phases, CancellationToken cancellationToken)
        => _provisioner.DeleteAsync(instance, phases, cancellationToken);

    /// <summary>
    /// Passes whether this instance was created by an operation, so the provisioner can read state
    /// differently for VMs it made itself.
    /// </summary>
    protected override Task<InstanceState> ReadCoreAsync(InstanceRef instance, CancellationToken cancellationToken)
        => _provisioner.ReadAsync(instance, CreatedBy == CreatedBy.Operation, cancellationToken);

    /// <summary>
    /// The already read state is not forwarded; the provisioner inspects from the instance
    /// reference alone.
    /// </summary>
    protected override Task<InstanceDetail> InspectCoreAsync(InstanceRef instance, InstanceState state, CancellationToken cancellationToken)
        => _provisioner.InspectAsync(instance, cancellationToken);
}
