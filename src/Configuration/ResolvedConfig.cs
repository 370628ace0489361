using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>
/// The final configuration: concrete values + where each came from.
/// <para>
/// The deconstruct shape stays '(value, origins)' so destructuring consumers
/// ignore the additional metadata without changes.
/// </para>
/// </summary>
/// <param name="Value">The fully built Config.</param>
/// <param name="Origins">Per-path provenance keyed by Catalog.Path.</param>
public sealed record ResolvedConfig(
    // The fully built Config.
    Config Value,
    // Per-path provenance keyed by Catalog.Path.
    IReadOnlyDictionary<string, ConfigOrigin> Origins
)
{
    /// <summary>Canonical paths reported as unread; empty unless set.</summary>
    public IReadOnlyList<string> Unread { get; init; } = Array.Empty<string>();

    /// <summary>Layers that contributed to this configuration, in application order.</summary>
    public IReadOnlyList<ConfigLayer> Layers { get; init; } = Array.Empty<ConfigLayer>();

    /// <summary>List every configuration entry with its presentation metadata, optionally filtered.</summary>
    public IReadOnlyList<ConfigEntry> Entries(
        // Keep only entries from the given scope; null merges all scopes.
        PersistenceScope? scope = null,
        // Keep only entries from the given source; null includes every source.
        ConfigSource? source = null)
    {
        ConfigSchema schema = Value.Catalog;
        var entries = new List<ConfigEntry>();
        // Layers are walked in application order, so one path can appear once per matching layer;
        // entries are not deduplicated to the winning value.
        foreach (var layer in Layers.Where(l => (scope == null || l.Scope == scope) && (source == null || l.Source == source)))
        {
            // A field counts only where the layer actually holds the path, so fields the layer
            // omits produce no entry.
            foreach (var f in schema.FieldsIn(layer.Values).Where(f => JsonPath.TryGet(layer.Values, f.Segments, out _)))
            {
                // The variable name is looked up per path; a layer without one for this path
                // yields a null variable.
                var origin = new ConfigOrigin(layer.Source, layer.Variables.GetValueOrDefault(f.Path)) { Scope = layer.Scope };
                // The value is cloned so callers cannot mutate the layer's JSON through the
                // returned entry.
                entries.Add(new ConfigEntry(f.Path, JsonPath.Get(layer.Values, f.Segments)?.DeepClone(), origin, f.Secret));
            }
        }

        // With no layers, or none matching the filters, the list is empty.
        return entries;
    }

    /// <summary>The provenance category for the path or nickname <paramref name="path" />.</summary>
    /// <exception cref="ArgumentException">The string is neither a canonical path nor a unique nickname suffix.</exception>
    public ConfigSource SourceOf(string path) => OriginOf(path).Source;

    /// <summary>The provenance for the path or nickname <paramref name="path" />.</summary>
    /// <exception cref="ArgumentException">The string is neither a canonical path nor a unique nickname suffix.</exception>
    public ConfigOrigin OriginOf(string path) =>
        Origins.TryGetValue(Value.Catalog.Get(path).Path, out var origin)
            ? origin
            : new ConfigOrigin(ConfigSource.Default);

}
