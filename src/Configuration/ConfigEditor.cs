using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>Edits a <see cref="Config"/>, and hands back the result rather than mutating it.</summary>
public static class ConfigEditor
{
    /// <summary>Where the settings a command assigns are said to come from.</summary>
    public const string CommandLine = "the command line";

    // Reading.

    /// <summary>
    /// The value a setting has in the resolved configuration, or none when the setting does not
    /// apply to the variant in use.
    /// </summary>
    /// <remarks>
    /// The document itself stays untouched: the caller gets their own copy of the value.
    /// </remarks>
    public static JsonNode? Get(Config config, string path)
    {
        // Resolved first, so whether the setting applies is judged against the variant the layered
        // configuration actually chose.
        var view = config.ToResolved();
        var field = config.Catalog.Get(path);
        // A setting of a variant that is not in use has no value.
        if (!field.IsActiveIn(view)) return null;
        // The clone gives the caller a detached node; editing it leaves the resolved view alone.
        return JsonPath.Get(view, field.Segments)?.DeepClone();
    }

    /// <summary>
    /// The value a setting was written as, or none - what it falls back to then says nothing.
    /// </summary>
    public static JsonNode? GetRaw(Config config, string path)
        => JsonPath.Get(config.ToRaw(), config.Catalog.Get(path).Segments)?.DeepClone();

    /// <summary>
    /// The value a setting has, as a command prints it.
    /// </summary>
    public static string Show(Config config, string path)
        => config.Catalog.Get(path).Show(Get(config, path));

    // Editing.

    /// <summary>
    /// <paramref name="config"/> with each assignment applied, as settings given on the
    /// command line.
    /// </summary>
    public static Config Set(Config config, IEnumerable<KeyValuePair<string, string?>> assignments,
        DateTimeOffset now)
    {
        var catalog = config.Catalog;
        // The assignments become one layer from the flag source, merged like any other layer, so
        // they pass the same editability and shape checks.
        var layer = ConfigLayer.FromAssignments(catalog, ConfigSource.Flag, assignments, CommandLine);
        return Merge(config, layer, now);
    }

    /// <summary>
    /// <paramref name="config"/> with each named setting removed entirely: no override, the
    /// default back. Takes the same paths a command names, and on the same rules: a field
    /// (<c>retry.max</c>), one record (<c>ai</c>), or one record's settings (<c>ai.model</c>),
    /// the chosen variant's and no other's, since an optional one a record no longer spells
    /// resolves to nothing.
    /// </summary>
    public static Config Unset(Config config, IEnumerable<string> paths, DateTimeOffset now)
    {
        var catalog = config.Catalog;
        // An empty layer with null at each named field means "reset to default" when merged,
        // rather than removal from the document directly.
        var layer = new JsonObject();
        // The raw document is read once before any path is processed, so every path is expanded
        // against the same original shape.
        var raw = config.ToRaw();

        // Each named path, in full, before anything reads what is left: a variant value
        // discriminates the settings below it, and a later path must not be read by the shape
        // it gave them.
        foreach (var path in paths)
            foreach (var field in FieldsUnder(catalog, raw, path.Trim()))
                JsonPath.Set(layer, field.Segments, null);

        return Merge(config, new ConfigLayer(ConfigSource.Flag, layer), now);
    }

    /// <summary>
    /// Resolves a path a command names into the fields it covers: a whole record, one field, or the
    /// fields under a record key. Throws when it matches none of these.
    /// </summary>
    private static IReadOnlyList<ConfigField> FieldsUnder(ConfigSchema catalog, JsonObject raw, string key)
    {
        var section = catalog.FindSection(key);
        // An inline section is treated as plain fields rather than a record replaced whole.
        if (section is not null && section.Inline is null)
        {
            // A record replaces whole: every variant's fields go with it, and the
            // discriminator with them.
            return [.. catalog.FieldsOf(section.Key, [raw])];
        }
        // Only a key that is neither a non-inline record nor a field falls through to the prefix
        // match below.
        var field = catalog.Find(key);
        if (field is not null) return [field];

        // A record's settings belong to its record: `ai.model` edits or unsets `ai`'s
        // `model`, the chosen variant's and no other's. An optional one (`max_tokens`) lives
        // only in the variants that spell it.
        var inside = catalog.FieldsIn([raw])
            .Where(f => f.Path.StartsWith(key + ".", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Nothing found under the key means the name is unknown; an empty result is never
        // returned.
        if (inside.Count > 0) return inside;
        throw new UnknownSettingException(key);
    }

    /// <summary>Replaces one section's value, and everything it produces with it - a proxy, one environment block.</summary>
    public static Config Replace(Config config, IBridaVanConfig section, DateTimeOffset now)
    {
        var catalog = config.Catalog;
        // The section's catalog entry is found by its runtime type, so the value passed must be of
        // a registered section type.
        var type = catalog.SectionOf(section.GetType());

        // A section handed over unchanged is not a change: storing it would pin whatever values
        // the process happened to find.
        if (Equals(config[type.Key], section)) return config;

        var raw = config.ToRaw();
        var before = config.ToResolved();

        // The writer reads from a second fresh copy of the document, not from the one it writes
        // into.
        ConfigWriter.WriteSection(raw, catalog, type, section,
            new ConfigWriter.Context(config.ToRaw(), before));

        // The whole document is read again once the section is in place: an environment
        // block's own checks need the sections it arrives next to, and a proxy's the variants it
        // is spelled against.
        var next = Config.FromRaw(catalog, raw, config.Variables, "the changed configuration");
        // Resolving the rebuilt document lets the comparison below see defaults and variant
        // effects, not only the spelled values.
        var after = next.ToResolved();

        // The fields of the section whose resolved value the replacement changed.
        var changed = catalog.FieldsOf(type.Key, [before, after])
            .Where(f => !JsonNode.DeepEquals(JsonPath.Get(before, f.Segments), JsonPath.Get(after, f.Segments)))
            .Select(f => f.Path)
            .ToArray();

        // Only the changed paths count as set, so warnings or variant errors are raised only for
        // what this replacement altered.
        return ConfigPipeline.Build(raw, config, changed, now);
    }

    /// <summary>
    /// <paramref name="config"/> with a layer overlaid, a field at a time: its value where the
    /// layer spells one, its default where the layer resets it.
    /// </summary>
    public static Config Merge(Config config, ConfigLayer layer, DateTimeOffset now)
    {
        var catalog = config.Catalog;

        // A layer that spells any non-editable field is refused outright, before anything is
        // written.
        var computed = catalog.FieldsIn([layer.Values])
            .FirstOrDefault(f => !f.Editable && JsonPath.Get(layer.Values, f.Segments) is not null);
        if (computed is not null)
            throw new ConfigValueInvalidException(computed.Path, layer.Source.ToString().ToLowerInvariant(),
                "is recorded by BridaVan and cannot be set");

        var raw = config.ToRaw();
        // The edit flag turns off whole-unit replacement, so an edit touches only the fields it
        // names, except where the variant changes.
        ConfigOverlayRules.Apply(raw, catalog, layer.Values, edit: true);

        // Keys the catalog does not know are copied over as they are.
        JsonPath.Overlay(raw, layer.Unknown);

        return ConfigPipeline.Build(raw, config, layer.SetPaths(catalog), now);
    }
}
