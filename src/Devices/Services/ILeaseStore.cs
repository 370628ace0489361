using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Services;

/// <summary>
/// What a device has been handed — remembered across restarts.
/// </summary>
public interface ILeaseStore
{
    /// <summary>
    /// Loaded again after a restart, so leases handed out earlier are still known.
    /// </summary>
    Task<IReadOnlyList<ProvisionLease>> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the whole list of leases in one call.
    /// </summary>
    Task SaveAsync(IReadOnlyList<ProvisionLease> leases, CancellationToken cancellationToken = default);
}
