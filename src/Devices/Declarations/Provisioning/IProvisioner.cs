namespace BridaVan.Devices.Declarations.Provisioning;

using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;

/// <summary>One provider's provisioning capability.</summary>
public interface IProvisioner
{
    /// <summary>Stable provider id.</summary>
    string ProviderId { get; }

    /// <summary>Whether this provider creates local machines or remote VMs.</summary>
    ProviderCategory Category { get; }

    /// <summary>True when this provider can provision <paramref name="target"/>.</summary>
    bool Supports(TargetSpec target);

    /// <summary>Runtime options discoverable on this machine.</summary>
    Task<ProvisionOptions> DiscoverOptionsAsync(TargetSpec target, CancellationToken cancellationToken = default);

    /// <summary>Runnable profiles this provider can provision with its provider-owned defaults.</summary>
    Task<IReadOnlyList<DeviceProfile>> SuggestDefaultsAsync(CancellationToken cancellationToken = default);

    /// <summary>Prerequisites for <paramref name="spec"/>.</summary>
    IReadOnlyList<ISetup> Needs(ProvisionSpec spec);

    /// <summary>Resolves an open provision spec into an instance.</summary>
    IInstance Resolve(ProvisionSpec spec, DeviceRef.ProfileRef profile);

    /// <summary>Reconstructs this provider's instance from a durable lease.</summary>
    IInstance Reconstruct(ProvisionLease lease);
}
