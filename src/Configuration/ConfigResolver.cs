using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>
/// Assembles a ResolvedConfig.
/// </summary>
public static class ConfigResolver
{
    /// <summary>
    /// Stored + overlay layers -> fully built Config + origins.
    /// </summary>
    public static ResolvedConfig Resolve(Config stored, IReadOnlyList<ConfigLayer> layers, DateTimeOffset now, PersistenceScope? storedScope = null)
    {
        ConfigSchema schema = stored.Catalog;
        JsonObject rawStored = stored.ToRaw();

        var origins = new Dictionary<string, ConfigOrigin>(StringComparer.Ordinal);
        foreach (ConfigField f in schema.FieldsIn(rawStored))
        {
            // A field present in the tree but holding null is reported as Default, not Stored.
            var storedOrigin = JsonPath.Get(rawStored, f.Segments) != null
                ? new ConfigOrigin(ConfigSource.Stored) { Scope = storedScope }
                : new ConfigOrigin(ConfigSource.Default);
            origins[f.Path] = storedOrigin;
        }

        var touched = new List<string>();
        foreach (ConfigLayer layer in layers)
        {
            // Only paths the overlay rules actually applied are reassigned, and a later layer
            // overwrites an earlier layer's origin for the same path.
            foreach (string f in ConfigOverlayRules.Apply(rawStored, schema, layer.Values).Select(f => f.Path))
            {
                origins[f] = new ConfigOrigin(layer.Source, layer.Variables.GetValueOrDefault(f)) { Scope = layer.Scope };
                // Stored-source layers still update origins but are not passed to the build as
                // touched paths.
                if (layer.Source != ConfigSource.Stored)
                {
                    touched.Add(f);
                }
            }
        }

        // The build runs after all layers are merged, so it sees every overlay at once.
        Config cfg = ConfigPipeline.Build(rawStored, stored, touched, now);

        JsonObject written = cfg.ToRaw();
        // Union across both trees: a stored value that the build drops from the written config does not win the effective config.
        foreach (ConfigField f in schema.FieldsIn(rawStored, written).Where(f => JsonPath.Get(written, f.Segments) == null))
        {
            origins[f.Path] = new ConfigOrigin(ConfigSource.Default);
        }

        // Unread and Layers are not set here and stay empty.
        return new ResolvedConfig(cfg, origins);
    }

    /// <summary>
    /// Assign <c>value</c> into a JSON tree, or remove the path when <c>value</c> is null.
    /// </summary>
    internal static void SetOrReset(JsonObject root, ConfigField field, JsonNode? value)
    {
        if (value == null)
        {
            JsonPath.Remove(root, field.Segments);
        }
        else
        {
            // The value is cloned so the tree never shares a node with the caller.
            JsonPath.Set(root, field.Segments, value.DeepClone());
        }
    }
}
