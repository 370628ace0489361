namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Whether a provider creates local machines or remote VMs.</summary>
public enum ProviderCategory
{
    /// <summary>
    /// Mirrors the LocalMachine and RemoteVm split reported by IProvisioner.Category.
    /// </summary>
    LocalMachine,
    RemoteVm,

    /// <summary>Instances another system keeps up; none is taken down when found running.</summary>
    Managed,

    // The code names these in other words too; each word below is the one above that it means.
    Native = LocalMachine,
    Driving = LocalMachine,
    Cloud = RemoteVm,
    VirtualMachine = RemoteVm,
}
