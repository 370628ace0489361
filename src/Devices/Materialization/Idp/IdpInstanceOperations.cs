using System.Collections.Generic;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using Instances = BridaVan.Devices.Declarations.Provisioning.Instances;

namespace BridaVan.Devices.Materialization.Idp;

/// <summary>
/// The lifecycle operations an <see cref="IdpInstance"/> declares.
/// </summary>
public static class IdpInstanceOperations
{
    /// <summary>
    /// These properties hold separate calls from the ones in All, so code comparing by reference
    /// may find no match.
    /// </summary>
    public static InstanceOperation Create { get; } = Instances.CreateOperation();

    public static InstanceOperation Start { get; } = Instances.StartOperation();

    public static InstanceOperation Stop { get; } = Instances.StopOperation();

    public static InstanceOperation Delete { get; } = Instances.DeleteOperation();

    /// <summary>
    /// Lists operations in lifecycle order: create, start, stop, delete.
    /// </summary>
    public static IReadOnlyList<InstanceOperation> All { get; } =
    [
        Instances.CreateOperation(),
        Instances.StartOperation(),
        Instances.StopOperation(),
        Instances.DeleteOperation()
    ];
}
