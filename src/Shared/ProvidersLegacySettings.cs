using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>
///     The bridge from the flat model keys to the keyed provider instances — one instance per key.
/// </summary>
public sealed class ProvidersLegacySettings : ILegacySettings, IConfigMigration<UserKeys>
{
    /// <summary>
    /// The section this bridge fills; its output is always a ProvidersConfig or null.
    /// </summary>
    public Type Section => typeof(ProvidersConfig);

    public IReadOnlyList<string> LocalKeys
    {
        get
        {
            // Keys from every prefix, the empty global prefix included, so the whole flat store
            // migrates through this one bridge.
            var keys = new List<string>();
            foreach (var prefix in ModelLegacyKeys.AllPrefixes)
            {
                keys.AddRange(ModelLegacyKeys.LocalKeysOf(prefix));
            }

            return keys;
        }
    }

    public IReadOnlyList<string> SecureKeys
    {
        get
        {
            var keys = new List<string>();
            foreach (var prefix in ModelLegacyKeys.AllPrefixes)
            {
                keys.AddRange(ModelLegacyKeys.SecureKeysOf(prefix));
            }

            return keys;
        }
    }

    public async Task<IBridaVanConfig?> ReadAsync(ILocalStorage local, ISecureStorage secure)
    {
        var definitions = new Dictionary<string, ProviderDefinition>();
        // The empty prefix reads the global model's keys, which seed the unkeyed default instance.
        var defaults = await ModelLegacyKeys.ReadAsync(local, secure, string.Empty).ConfigureAwait(false);
        if (defaults is not null)
        {
            if (defaults.Definition is { } built_in)
            {
                definitions[ConfigVariants.NameOf(built_in)] = built_in with { Tuning = defaults.Tuning };
            }
            else if (defaults.Tuning != new TuningConfig())
            {
                // Keyed "bridavan", the name a section's default provider seeds from.
                definitions["bridavan"] = new BridaVanProvider { Tuning = defaults.Tuning };
            }
        }

        // Each feature keeps its own instance keyed as feature-kind, so two features on one kind
        // never collide.
        foreach (var feature in ModelLegacyKeys.Features)
        {
            var model = await ModelLegacyKeys.ReadAsync(local, secure, feature.Prefix).ConfigureAwait(false);
            if (model?.Definition is { } provider)
            {
                definitions[feature.Feature + "-" + ConfigVariants.NameOf(provider)] = provider with
                {
                    Tuning = model.Tuning
                };
            }
        }

        // Nothing found means no section at all rather than an empty one.
        return definitions.Count is 0 ? null : new ProvidersConfig { Definitions = definitions };
    }
}
