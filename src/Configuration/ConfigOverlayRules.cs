using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// Overlays one layer onto a raw document: units that must be replaced are cleared first, then each
/// touched field is set or reset, then empty containers are pruned.
/// </summary>
internal static class ConfigOverlayRules
{
    public static IReadOnlyList<ConfigField> Apply(
        JsonObject raw,
        ConfigSchema catalog,
        JsonObject layer,
        bool edit = false)
    {
        // A field counts as touched when the layer holds its key at all, including an explicit
        // null, which later resets it.
        var touched = catalog.FieldsIn([layer])
            .Where(f => JsonPath.TryGet(layer, f.Segments, out _))
            .ToList();

        // Removal has to come before merging: clearing afterwards would wipe the values just
        // written.
        Replace(raw, touched, layer, edit);
        Merge(raw, touched, layer);
        JsonPath.Prune(raw);
        return touched;
    }

    static void Replace(JsonObject raw, IReadOnlyList<ConfigField> fields, JsonObject layer, bool edit)
    {
        // Outside an edit, each field's replacement unit goes whole; in both modes, a record whose
        // discriminator changes loses its old variant's fields.
        var replaced = (edit
                ? []
                : fields.Select(f => f.ReplaceUnit).OfType<IReadOnlyList<string>>()
            )
            .Concat(fields
                .Where(f => f.Discriminator && VariantChanges(raw, f, layer))
                .Select(f => f.Segments.SkipLast(1).ToList() as IReadOnlyList<string>))
            .DistinctBy(unit => string.Join(".", unit), StringComparer.Ordinal);

        // Materialized first, so the removals do not run while the lazy query is still reading the
        // document.
        foreach (var unit in replaced.ToList())
            JsonPath.Remove(raw, unit);
    }

    static bool VariantChanges(JsonObject raw, ConfigField discriminator, JsonObject layer)
    {
        var changing = JsonPath.Get(layer, discriminator.Segments);
        var current = JsonPath.Get(raw, discriminator.Segments);
        // Only a real change counts: a first-time variant (no current value) or a reset (null in
        // the layer) removes nothing.
        return changing is not null && current is not null && !JsonNode.DeepEquals(changing, current);
    }

    static void Merge(JsonObject raw, IReadOnlyList<ConfigField> fields, JsonObject layer)
    {
        foreach (var field in fields)
        {
            JsonPath.TryGet(layer, field.Segments, out var value);
            ConfigResolver.SetOrReset(raw, field, value);
        }
    }
}
