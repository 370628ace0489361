using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// Turns the merged settings into one configuration model per catalog section, collecting the
/// warnings for values that fell back to defaults.
/// </summary>
internal static class ConfigReader
{
    public static ConfigResolved Resolve(
        ConfigSchema catalog,
        JsonObject raw,
        Func<string, string> variable,
        string origin)
    {
        var sections = ImmutableDictionary.CreateBuilder<string, IBridaVanConfig>(StringComparer.Ordinal);
        var warnings = ImmutableList.CreateBuilder<ConfigError>();
        foreach (var section in catalog.Sections)
        {
            // Each section works on its own copy of its subtree, so substitution and defaults
            // never touch the raw document or another section.
            var node = ConfigJson.RecordJson(JsonPath.Get(raw, section.GetSegments()), section);

            // We substitute here, before anything holds a value.
            Substitute(catalog, section, node, raw, variable, warnings);
            sections[section.Key] = Build(node, section, origin, warnings);
        }

        return new ConfigResolved(sections.ToImmutable(), warnings.ToImmutable());
    }

    private static IBridaVanConfig Build(JsonObject node, ConfigSectionType section, string origin,
        ImmutableList<ConfigError>.Builder warnings)
    {
        ConfigJson.FillDiscriminator(node, section);

        // A section that no warning names is built without a fallback.
        if (!warnings.Any(w => w.Path.StartsWith(section.Key + ".", StringComparison.Ordinal)
                               || w.Path == section.Key))
        {
            return ConfigJson.DeserializeSection(node, section, origin);
        }

        try
        {
            return ConfigJson.DeserializeSection(node, section, origin);
        }
        catch (ConfigDocumentInvalidException e)
        {
            // The whole section falls back, not just the field, because the model cannot be built
            // without the removed value.
            warnings.Add(new ConfigError(section.Key,
                "is at its default: without the unresolved value it is incomplete (" +
                e.Message.TrimEnd('.') + ")"));
            return section.CreateDefault();
        }
    }

    // Runs before anything reaches a configuration model. Mutates the section's node only.
    private static void Substitute(
        ConfigSchema catalog,
        ConfigSectionType section,
        JsonObject node,
        JsonObject raw,
        Func<string, string> variable,
        ImmutableList<ConfigError>.Builder warnings)
    {
        // Only string leaves can hold references; anything else is left as it was.
        foreach (var field in catalog.FieldsOf(section.Key, new[] { raw }))
        {
            var local = LocalPath(section, field);
            if (JsonPath.Get(node, local) is not JsonValue leaf
                || !leaf.TryGetValue<string>(out var raw_))
            {
                continue;
            }

            try
            {
                var parts = ConfigReference.Split(raw_, field.Path);
                if (parts.All(p => p.Reference is null))
                {
                    // "$${EXAMPLE}" is not a reference; it is "${EXAMPLE}", literally, and that
                    // unescaped text is what is stored.
                    if (raw_.Contains("$${", StringComparison.Ordinal))
                    {
                        JsonPath.Set(node, local, JsonValue.Create(string.Concat(parts.Select(p => p.Literal))));
                    }

                    continue;
                }

                // A field whose parsed value is null is removed rather than stored, so the section
                // sees it as unset.
                SetOrRemove(node, local, ResolveValue(field, parts, variable));
            }
            catch (Exception e) when (e is ConfigInvalidException or ConfigValueInvalidException)
            {
                // Removing the field lets the section take its default, and the warning records
                // why under the field's path.
                JsonPath.Remove(node, local);
                warnings.Add(new ConfigError(field.Path, "is at its default: " + Reason(e)));
            }
        }
    }

    /// <summary>
    /// An invalid-configuration error can carry several reasons; they are joined so the warning
    /// shows them all.
    /// </summary>
    private static string Reason(Exception ex) => ex is ConfigInvalidException invalid
        ? string.Join("; ", invalid.Errors.Select(e => e.Reason))
        : ex.Message;

    private static JsonNode? ResolveValue(ConfigField field, IReadOnlyList<ConfigReference.Part> parts,
        Func<string, string> variable)
    {
        var text = new StringBuilder();
        foreach (var part in parts)
        {
            text.Append(part.Reference is { } name ? Render(field, name, variable) : part.Literal);
        }

        // References are substituted first and the field parses the joined text, so "${A}-${B}"
        // with A=1 and B=2 is parsed as "1-2".
        return field.ParseValue(text.ToString(), "the references of " + field.Path);
    }

    private static string Render(ConfigField field, string name, Func<string, string> variable)
    {
        // A reference is accepted only in a field that takes references and only when it names a
        // variable; anything else is an error, not literal text.
        if (!field.TakesReferences || !ConfigReference.IsVariableName(name))
        {
            throw ConfigReference.Invalid(field.Path, "holds ${" + name + "}, a reference it does not take");
        }

        // An unset variable is an error, which sends the field back to its default with a warning.
        return variable(name) ?? throw ConfigReference.Invalid(field.Path,
            "refers to ${" + name + "}, a variable that is not set");
    }

    // Where a field's node sits within its section's node: under the section's inline key when
    // it has one.
    internal static string[] LocalPath(ConfigSectionType section, ConfigField field)
    {
        if (section.Inline is not null)
        {
            // For an inline section the field's segments below the section path are placed under
            // the inline key.
            return new[] { section.Inline }.Concat(field.Segments.Skip(section.GetSegments().Length))
                .ToArray();
        }

        return field.Segments.Skip(section.GetSegments().Length).ToArray();
    }

    private static void SetOrRemove(JsonObject node, string[] path, JsonNode? value)
    {
        if (value is null)
        {
            JsonPath.Remove(node, path);
            return;
        }

        JsonPath.Set(node, path, value);
    }
}
