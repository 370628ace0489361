using System.Text.Json;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Pricing;

/// <summary>
/// The <c>model-pricing</c> rates as durable local state, overlaying the bundled table
/// (<see cref="ModelPricing"/>) with the rows a rate refresh recorded.
/// </summary>
public sealed class PricingConfig
{
    private const string Key = "model_rates";
    private const int CurrentVersion = 1;

    private readonly VersionedStore<Dictionary<string, ModelRate>> _store;

    public PricingConfig(ILocalStorage local)
    {
        // The whole map is stored as one JSON value under this key. The reader ignores the version
        // argument and parses every stored value as a plain id-to-rate map.
        _store = new VersionedStore<Dictionary<string, ModelRate>>(
            local, Key, CurrentVersion,
            map => JsonSerializer.Serialize(map),
            (json, _) => JsonSerializer.Deserialize<Dictionary<string, ModelRate>>(json));
    }

    /// <summary>
    /// The overlay rows the last refresh recorded; empty until one has run.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ModelRate>> ReadAsync()
        => await _store.LoadAsync()
           ?? new Dictionary<string, ModelRate>(StringComparer.Ordinal);

    /// <summary>Set one model's rates (the refresh's per-model write).</summary>
    public async Task SetAsync(string modelId, ModelRate rate)
    {
        // Every set rewrites the whole map. The ordinal comparer keeps overlay ids case-sensitive
        // like the bundled table, and the new row replaces any earlier one.
        var updated = new Dictionary<string, ModelRate>(await ReadAsync(), StringComparer.Ordinal)
        {
            [modelId] = rate,
        };
        await _store.SaveAsync(updated);
    }

    /// <summary>Drop one model's overlay row; nothing is written when the model has none.</summary>
    public async Task RemoveAsync(string modelId)
    {
        var updated = new Dictionary<string, ModelRate>(await ReadAsync(), StringComparer.Ordinal);
        if (updated.Remove(modelId)) await _store.SaveAsync(updated);
    }
}
