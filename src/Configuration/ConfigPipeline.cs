using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// From the document a caller produced to the one a process acts on: the half of the pipeline
/// that begins at a document rather than at sources.
/// </summary>
public static class ConfigPipeline
{

    /// <summary>
    /// <paramref name="raw"/> as a checked configuration: its shape checked, each section
    /// normalized against <paramref name="previous"/> and validated, and the sections written
    /// back into the document.
    /// </summary>
    public static Config Build(JsonObject raw, Config previous, IReadOnlyCollection<string> setPaths,
        DateTimeOffset now)
    {
        var catalog = previous.Catalog;

        // Shape gaps are reported together before anything is built, so one failure lists every
        // missing or misplaced setting.
        var gaps = CheckShape(raw, catalog, setPaths);
        if (gaps.Count > 0) throw new ConfigInvalidException(gaps);
        var next = Config.FromRaw(catalog, raw, previous.Variables, "the changed configuration");

        // Only the warnings an edit caused: one a fixed setting already carried is the
        // configuration's to keep, not this edit's to refuse.
        var blanked = next.Warnings
            .Where(w => setPaths.Contains(w.Path, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (blanked.Count > 0)
            throw new ConfigInvalidException([.. blanked.Select(Unresolved)]);

        // Each section is normalized and then compared with its previous value at the given time,
        // before validation sees the set as a whole.
        var sections = next.Sections
            .Select(p => KeyValuePair.Create(p.Key, p.Value.Normalize().AfterChangeFrom(previous[p.Key], now)))
            .ToList();
        ConfigValidator.Validate(sections);

        // This scratch document is filled but never read here.
        var checkedRaw = new JsonObject();
        foreach (var (key, section) in sections)
            ConfigJson.PlaceSection(checkedRaw, catalog.SectionOf(section.GetType()), section);

        // The sections are written back into a copy of the caller's document, so what the
        // caller spelled stays beside the values the sections themselves wrote.
        var context = new ConfigWriter.Context(raw, next.ToResolved());
        var published = (JsonObject)raw.DeepClone();
        foreach (var (key, section) in sections)
            ConfigWriter.WriteSection(published, catalog, catalog.SectionOf(section.GetType()), section, context);

        // Parsed once more so that what is returned reflects what the writers actually put in the
        // document.
        var document = Config.FromRaw(catalog, published, previous.Variables, "the changed configuration");

        ConfigValidator.Validate(document);
        return document;
    }

    /// <summary>
    /// The settings a document is missing, and those it sets for a variant it does not use.
    /// Every gap is reported, and none is fixed.
    /// </summary>
    public static IReadOnlyList<ConfigError> CheckShape(JsonObject raw, ConfigSchema catalog,
        IReadOnlyCollection<string> setPaths)
    {
        // Defaults lie under the document, so variant and requirement tests see the effective
        // values, not only those spelled.
        var view = catalog.DefaultsJson();
        JsonPath.Overlay(view, raw);

        var gaps = new List<ConfigError>();
        foreach (var field in catalog.FieldsIn([view]))
        {
            var active = field.IsActiveIn(view);
            var present = JsonPath.Get(view, field.Segments) is not null;

            // A value set for another variant's setting is refused, but only when this edit
            // set it: a command that changes the variant has to change its fields with it.
            if (present && !active && JsonPath.Get(raw, field.Segments) is not null
                && setPaths.Contains(field.Path, StringComparer.OrdinalIgnoreCase))
            {
                gaps.Add(new ConfigError(field.Path, "applies only when " + Variant(field)));
                continue;
            }

            // Only where the record is: the variant's settings being optional is what lets it
            // not be written otherwise.
            if (!present && field.IsRequiredIn(view) && RecordPresent(view, field))
                gaps.Add(new ConfigError(field.Path,
                    field.Conditions.Count == 0
                        ? "is required"
                        : "is required when " + field.RequiredWhen()));
        }
        return gaps;
    }

    /// <summary>
    /// A warning becomes an error with the default-explanation prefix removed, so the refusal reads
    /// as a plain reason.
    /// </summary>
    static ConfigError Unresolved(ConfigError warning) => warning with
    {
        Reason = warning.Reason.Replace("is at its default: ", "", StringComparison.Ordinal)
    };

    static string Variant(ConfigField field) => string.Join(" and ", field.Conditions);

    static bool RecordPresent(JsonObject view, ConfigField field)
        => !field.Discriminator
            || JsonPath.Get(view, [.. field.Segments.SkipLast(1)]) is JsonObject;
}
