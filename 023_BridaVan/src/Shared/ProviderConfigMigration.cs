using System.Linq;
using System.Text.Json.Serialization;

using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>The <see cref="ProvidersConfig"/> section's <see cref="ILegacySettings"/>.</summary>
public sealed class ProvidersLegacySettings : ILegacySettings
{
    public Type Section => typeof(ProvidersConfig);

    public IReadOnlyList<string> LocalKeys =>
        [.. ModelLegacyKeys.AllPrefixes.SelectMany(ModelLegacyKeys.LocalKeysOf)];

    public IReadOnlyList<string> SecureKeys =>
        [.. ModelLegacyKeys.AllPrefixes.SelectMany(ModelLegacyKeys.SecureKeysOf)];

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        var entries = new Dictionary<string, ProviderDefinition>();

        if (await ModelLegacyKeys.ReadAsync(local, secure, "").ConfigureAwait(false) is { } flat)
        {
            // Flat tuning with no definition is kept under "bridavan" only when it differs from
            // the default TuningConfig.
            if (flat.Definition is { } definition)
                entries[ConfigVariants.NameOf(definition)] = definition with { Tuning = flat.Tuning };
            else if (flat.Tuning != new TuningConfig())
                entries["bridavan"] = new BridaVanProvider { Tuning = flat.Tuning };
        }

        foreach (var (prefix, tool) in ModelLegacyKeys.Features)
        {
            if (await ModelLegacyKeys.ReadAsync(local, secure, prefix).ConfigureAwait(false) is not { Definition: { } definition } feature)
                continue;
            // Each feature override gets its own "tool-name" key, so it sits beside the flat entry
            // instead of replacing it. A feature with tuning but no definition is skipped.
            entries[$"{tool}-{ConfigVariants.NameOf(definition)}"] = definition with { Tuning = feature.Tuning };
        }

        // Returns null rather than an empty section when nothing was found.
        return entries.Count is 0 ? null : new ProvidersConfig { Definitions = entries };
    }
}

/// <summary>The <see cref="GlobalModelConfig"/> section's <see cref="ILegacySettings"/>.</summary>
public sealed class GlobalModelLegacySettings : ILegacySettings
{
    public Type Section => typeof(GlobalModelConfig);

    // The flat set, `bridavan_model_id` first.
    public IReadOnlyList<string> LocalKeys => ["bridavan_model_id", .. ModelLegacyKeys.LocalKeysOf("")];
    public IReadOnlyList<string> SecureKeys => ModelLegacyKeys.SecureKeysOf("");

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        var modelId = BridaVanModels.Current(Blank(await local.GetAsync("bridavan_model_id").ConfigureAwait(false)));
        var flat = await ModelLegacyKeys.ReadAsync(local, secure, "").ConfigureAwait(false);
        // A flat definition wins over `bridavan_model_id`. Its ModelId then comes from flat.Id,
        // and the separately read id is not used.
        return flat?.Definition is { } definition
            ? new GlobalModelConfig { Provider = ConfigVariants.NameOf(definition), ModelId = flat.Id }
            : modelId is null ? null : new GlobalModelConfig { ModelId = modelId };
    }

    /// <summary>
    /// Whitespace-only values count as unset, and others are trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
