using System.Text.Json;

using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Shared.Storage;

namespace BridaVan.Devices.Services;

/// <summary>
/// The lease ledger as a store: the provisioned-lease record, kept under its own key so that saving other documents never rewrites
/// (or loses) the leases. Every save rewrites the whole ledger.
///
/// <para>Only the current version is read. A document of another version reads as nothing to report, and provisioning starts from a
/// clean ledger.</para>
/// </summary>
public sealed class FileLeaseStore : ILeaseStore {
    public const string Key = "leases";
    public const int CurrentVersion = 2;

    private readonly VersionedStore<LeaseEnvelope> _store;

    public FileLeaseStore(IProjectRuntimeStorage storage, BridaVan.Devices.Declarations.Specs.SpecCatalog catalog) {
        var options = catalog.CreateJsonOptions();
        _store = new VersionedStore<LeaseEnvelope>(
            inner: storage,
            key: Key,
            version: CurrentVersion,
            serialize: e => JsonSerializer.Serialize(e, options),
            deserialize: (json, version) =>
                version == CurrentVersion ? JsonSerializer.Deserialize<LeaseEnvelope>(json, options) : null
        );
    }

    public async Task<IReadOnlyList<ProvisionLease>> LoadAsync(CancellationToken cancellationToken = default) {
        var envelope = await _store.LoadAsync();
        // A null envelope (no document, or one of another version) reads as an empty list.
        return envelope?.Leases ?? [];
    }

    public Task SaveAsync(IReadOnlyList<ProvisionLease> leases, CancellationToken cancellationToken = default) =>
        _store.SaveAsync(new LeaseEnvelope { Leases = [.. leases] });

    /// <summary>The ledger document; <see cref="Leases"/> is empty, not null, when nothing's been provisioned.</summary>
    public sealed class LeaseEnvelope {
        public List<ProvisionLease> Leases { get; set; } = [];
    }
}

/// <summary>A ledger that forgets on process exit — for tests.</summary>
public sealed class InMemoryLeaseStore : ILeaseStore {
    /// <summary>
    /// Holds the caller's list itself rather than a copy, so a caller that mutates it after saving
    /// changes what the next load returns.
    /// </summary>
    private IReadOnlyList<ProvisionLease> _leases = [];

    public Task<IReadOnlyList<ProvisionLease>> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_leases);

    public Task SaveAsync(IReadOnlyList<ProvisionLease> leases, CancellationToken cancellationToken = default) {
        _leases = leases;
        return Task.CompletedTask;
    }
}
