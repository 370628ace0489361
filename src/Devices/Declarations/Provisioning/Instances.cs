using BridaVan.Devices.Materialization.Idp;
using static BridaVan.Devices.Declarations.Provisioning.InstanceState;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// The operations of a remote machine that its platform creates, starts, stops and deletes
/// through jobs (the IDP's VMs); starting also waits for its address and for AgentOS on it.
/// </summary>
public static class Instances
{
    public static InstanceOperation CreateOperation() => new(
        InstanceOperations.Create, "Create VM", "Create the VM from its image.", "plus", false,
        [Absent], Creating, [Stopped], [IdpPhases.CreateJob]);

    public static InstanceOperation StartOperation() => new(
        InstanceOperations.Start, "Start VM", "Start the VM and wait for AgentOS on it.", "play", false,
        [Stopped], Starting, [Running], [IdpPhases.StartJob, IdpPhases.Address, IdpPhases.AgentOs]);

    public static InstanceOperation StopOperation() => new(
        InstanceOperations.Stop, "Stop VM", "Stop the VM. Its disk stays.", "square", false,
        [Running], Stopping, [Stopped], [IdpPhases.StopJob]);

    public static InstanceOperation DeleteOperation() => new(
        InstanceOperations.Delete, "Delete VM", "Delete the VM and its disk.", "trash-2", true,
        [Stopped, Running, Error], Deleting, [Absent], [IdpPhases.DeleteJob]);
}
