using System.Text.Json;

using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Shared.Storage;

namespace BridaVan.Devices.Services;

/// <summary>
/// Settles the leases of the old lease document (<see cref="LegacyKey"/>) once: every machine it names that is still alive is torn
/// down by its provisioner, following the entry's teardown policy, and the key is removed when every entry settled.
///
/// <para>An entry whose provisioner isn't wired in, or whose settlement fails with a tolerated error, is kept — the key stays and
/// the entry is retried the next time this runs. A document that can't be read is removed.</para>
/// </summary>
public sealed class LegacyLeaseRetirement(ILocalStorage storage, IEnumerable<IProvisioner> provisioners) {
    public const string LegacyKey = "provision_leases";

    private const string UnnamedProfile = "legacy-lease";

    /// <summary>
    /// ToDictionary throws on a duplicate ProviderId, so two provisioners with the same id fail
    /// construction.
    /// </summary>
    private readonly Dictionary<string, IProvisioner> _byId = provisioners.ToDictionary(p => p.ProviderId);

    /// <summary>What the settlement decided, entry by entry, and whether the key was removed.</summary>
    public sealed record Outcome(int Entries, int TornDown, int Forgotten, int Kept, bool KeyRemoved);

    /// <summary>Settles the document's entries; removes the key when every one of them settled. No document is an <see cref="Outcome"/> of zeroes.</summary>
    public async Task<Outcome> RunAsync(CancellationToken cancellationToken = default) {
        var entries = await ReadAsync();
        if (entries is null) {
            return new Outcome(0, 0, 0, 0, false);
        }

        int tornDown = 0, forgotten = 0, kept = 0;
        foreach (var entry in entries) {
            switch (await SettleAsync(entry, cancellationToken)) {
                case Settlement.TornDown: tornDown++; break;
                case Settlement.Forgotten: forgotten++; break;
                default: kept++; break;
            }
        }

        // Only a run with no kept entries removes the key; one kept entry keeps the whole document
        // for the next run, including entries already torn down.
        bool clean = kept == 0; // nothing left to settle — the old key goes
        if (clean) {
            await storage.RemoveAsync(LegacyKey);
        }

        return new Outcome(entries.Count, tornDown, forgotten, kept, clean);
    }

    /// <summary>Where a settled entry lands: torn down here; forgotten because it's no longer alive or not a machine to tear down; kept, to be retried next time.</summary>
    private enum Settlement { TornDown, Forgotten, Kept }

    private async Task<Settlement> SettleAsync(LegacyLeaseV1 entry, CancellationToken cancellationToken) {
        // A missing machine is kept rather than forgotten, so such an entry blocks removal of the
        // key on every run.
        if (entry.Machine is null || !_byId.TryGetValue(entry.Machine.ProviderId, out var provisioner)) {
            return Settlement.Kept;
        }
        // Only cloud machines are torn down; any other category is dropped without contacting the
        // provisioner.
        if (provisioner.Category != ProviderCategory.Cloud) {
            return Settlement.Forgotten;
        }

        // An empty or missing profile id falls back to UnnamedProfile so DeviceRef.ForProfile
        // always gets a name.
        var profile = DeviceRef.ForProfile(string.IsNullOrEmpty(entry.ProfileId) ? UnnamedProfile : entry.ProfileId);
        var instance = provisioner.Reconstruct(new ProvisionLease(
            DeviceRef.ForInstance(profile, entry.Machine.ProviderId, entry.Machine.Handle),
            [],
            entry.Policy,
            default,
            null
        ));
        try {
            // Refreshes State from the provisioner before deciding; the reconstructed lease
            // carries no state of its own.
            await instance.RecheckAsync(cancellationToken);
            // Any state other than running, starting or stopped counts as already gone, so nothing
            // is torn down.
            if (instance.State is not (InstanceState.Running or InstanceState.Starting or InstanceState.Stopped)) {
                return Settlement.Forgotten;
            }
            return await TearDownAsync(instance, entry.Policy, cancellationToken);
        } catch (Exception ex) when (Boundary.Tolerates(ex)) {
            return Settlement.Kept;
        }
    }

    /// <summary>
    /// Tears a machine down by its policy: a delete policy deletes, stopping first only when no delete is offered; a stop policy stops.
    /// Any other policy leaves the machine to itself.
    /// </summary>
    private static async Task<Settlement> TearDownAsync(IInstance instance, TeardownPolicy policy, CancellationToken cancellationToken) {
        switch (policy) {
            case TeardownPolicy.Delete:
                // Stop runs first only when delete isn't offered; the delete call that follows
                // then finds nothing to invoke.
                if (!instance.Operations.Any(o => o.Id == "delete")) {
                    await InvokeIfOfferedAsync(instance, "stop", cancellationToken);
                }
                await InvokeIfOfferedAsync(instance, "delete", cancellationToken);
                // Reports TornDown even when neither operation was offered and nothing was
                // invoked.
                return Settlement.TornDown;
            case TeardownPolicy.Stop:
            // Repair is settled like Stop: the machine is stopped, not deleted.
            case TeardownPolicy.Repair:
                await InvokeIfOfferedAsync(instance, "stop", cancellationToken);
                return Settlement.TornDown;
            default:
                return Settlement.Forgotten;
        }
    }

    /// <summary>Invokes the instance's operation of that id, when the instance offers one.</summary>
    private static async Task InvokeIfOfferedAsync(IInstance instance, string operationId, CancellationToken cancellationToken) {
        var operation = instance.Operations.FirstOrDefault(o => o.Id == operationId);
        if (operation is not null) {
            await instance.InvokeOperationAsync(operation, null, cancellationToken);
        }
    }

    /// <summary>The old document's entries; null when there's none, or when it can't be read (it's removed then).</summary>
    private async Task<List<LegacyLeaseV1>?> ReadAsync() {
        var json = await storage.GetAsync(LegacyKey);
        if (json is null) {
            return null;
        }

        try {
            var envelope = JsonSerializer.Deserialize<LegacyLeaseEnvelopeV1>(json);
            // The old document nests the lease list as a JSON string inside Data, so it is
            // deserialized twice.
            var list = envelope?.Data is null ? null : JsonSerializer.Deserialize<LegacyLeaseListV1>(envelope.Data);
            // A document with no Data or no lease list reads as empty rather than null, so
            // RunAsync removes the key.
            return list?.Leases ?? [];
        } catch (JsonException) {
            // An unreadable document is removed at once and reported as absent, so its leases are
            // never settled.
            await storage.RemoveAsync(LegacyKey);
            return null;
        }
    }
}

internal sealed class LegacyLeaseEnvelopeV1 {
    public string? Data { get; set; }
}

internal sealed class LegacyLeaseListV1 {
    public List<LegacyLeaseV1> Leases { get; set; } = [];
}

internal sealed class LegacyLeaseV1 {
    public string? ProfileId { get; set; }
    public LegacyMachineV1? Machine { get; set; }
    public TeardownPolicy Policy { get; set; }
}

internal sealed class LegacyMachineV1 {
    public string ProviderId { get; set; } = "";
    public string Handle { get; set; } = "";
}
