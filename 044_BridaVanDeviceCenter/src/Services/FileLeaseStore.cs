using BridaVan.DeviceManagement.Provisioning;
using BridaVan.Drivers.Provisioning;
using BridaVan.Shared.Storage;

namespace BridaVan.DeviceCenter.Services;

/// <summary>
/// <see cref="ILeaseStore"/> backed by the host-owned
/// <see cref="ILocalStorage"/>.
/// </summary>
public sealed class FileLeaseStore : ILeaseStore
{
    private const string Key = "provision_leases";
    private const int Version = 1;

    public sealed class LeaseEnvelope
    {
        public List<ProvisionLease> Leases { get; set; } = [];
    }

    private readonly VersionedStore<LeaseEnvelope> _store;

    public FileLeaseStore(ILocalStorage storage)
    {
        _store = new VersionedStore<LeaseEnvelope>(
            storage,
            Key,
            Version,
            serialize: e => System.Text.Json.JsonSerializer.Serialize(e),
            deserialize: (json, v) => v == Version
                ? System.Text.Json.JsonSerializer.Deserialize<LeaseEnvelope>(json)
                : null);
    }

    public async Task<IReadOnlyList<ProvisionLease>> LoadAsync(CancellationToken ct = default)
    {
        var env = await _store.LoadAsync();
        // Missing or unreadable data yields an empty list, never null.
        return env?.Leases ?? [];
    }

    public Task SaveAsync(IReadOnlyList<ProvisionLease> leases, CancellationToken ct = default) =>
        _store.SaveAsync(new LeaseEnvelope { Leases = [.. leases] });
}
