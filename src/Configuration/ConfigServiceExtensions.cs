using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>Conveniences over <see cref="IConfigService"/>.</summary>
public static class ConfigServiceExtensions
{
    public static IReadOnlyList<ConfigEntry> Entries(
        this IConfigService config,
        PersistenceScope? scope = null,
        ConfigSource? source = null) => config.Current.Entries(scope, source);

    /// <summary>
    /// The entries as one JSON object: each path is a dotted path into a
    /// nested object.
    /// </summary>
    public static JsonObject ToJson(this IEnumerable<ConfigEntry> entries)
    {
        var node = new JsonObject();
        foreach (var entry in entries)
        {
            // Values are cloned because a JsonNode can have only one parent; attaching the entry's
            // own node would fail or move it. Later entries with the same path overwrite earlier
            // ones.
            JsonPath.Set(node, entry.Path.Split('.'), entry.Value?.DeepClone());
        }
        return node;
    }
}
