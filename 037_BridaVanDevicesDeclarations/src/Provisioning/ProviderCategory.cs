namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>Whether a provider creates local machines or remote VMs.</summary>
public enum ProviderCategory
{
    /// <summary>
    /// Mirrors the LocalMachine and RemoteVm split reported by IProvisioner.Category.
    /// </summary>
    LocalMachine,
    RemoteVm
}
