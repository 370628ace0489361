using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>Where a layer's values came from.</summary>
/// <param name="Source">Which layer the values came from.</param>
/// <param name="From">
/// What it came from, when that is not the layer. <see langword="null"/> when the source is all
/// the origin there is.
/// </param>
public sealed record ConfigOrigin(ConfigSource Source, string? From = null)
{
    public PersistenceScope? Scope { get; init; }

    public override string ToString()
    {
        var layer = Scope is { } scope
            ? JsonNamingPolicy.CamelCase.ConvertName(scope.ToString())
            : Source.ToString().ToLowerInvariant();
        return From is null ? layer : layer + " (" + From + ")";
    }
}

/// <summary>One origin's values.</summary>
public sealed record ConfigLayer(ConfigSource Source, JsonObject Values)
{
    /// <summary>Where it was opened from, when it was.</summary>
    public PersistenceScope? Scope { get; init; }

    /// <summary>The variable behind each field, when there is one.</summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();

    /// <summary>What it held that the catalog does not declare.</summary>
    public JsonObject Unknown { get; init; } = new JsonObject();

    /// <summary>A layer of assignments.</summary>
    public static ConfigLayer FromAssignments(
        ConfigSchema catalog,
        ConfigSource source,
        IEnumerable<KeyValuePair<string, string>> assignments,
        string origin)
    {
        // Every key must be declared in the catalog; each text is parsed by its field before it is
        // stored.
        var values = new JsonObject();
        foreach (var (key, text) in assignments)
        {
            var field = catalog.Get(key);
            JsonPath.Set(values, field.Segments, field.Parse(text, origin));
        }

        return new ConfigLayer(source, values);
    }

    /// <summary>A layer of the app settings the catalog names.</summary>
    public static ConfigLayer FromAppSettings(ConfigSchema catalog, Func<string, string?> appSetting)
    {
        var values = new JsonObject();
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in catalog.Fields.Where(f => f.AppSetting is not null))
        {
            // An empty value is unset.
            var text = appSetting(field.AppSetting!);
            // An app setting that is set but empty counts the same as one that is not set.
            if (text is null or "")
            {
                continue;
            }

            JsonPath.Set(values, field.Segments, field.ParseLiteral(text,
                "the app setting " + field.AppSetting));
            // Records which app setting gave each field, keyed by the field's path.
            variables[field.Path] = field.AppSetting!;
        }

        return new ConfigLayer(ConfigSource.AppSettings, values) { Variables = variables };
    }

    /// <summary>
    /// Converts the environment into a layer. <paramref name="variableNames"/> are the names of
    /// the variables that are set, which the instances of a named section are found from.
    /// </summary>
    public static ConfigLayer FromEnvironment(
        ConfigSchema catalog,
        ConfigSource source,
        Func<string, string?> variable,
        IEnumerable<string>? variableNames = null)
    {
        var values = new JsonObject();
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        var chosen = new HashSet<string>(StringComparer.Ordinal);

        // Named-section instances exist only as variables, so the names that are set are needed to
        // find them.
        var instances = NamedLeaves(catalog, variableNames ?? Array.Empty<string>());
        foreach (var field in catalog.Fields
                     .Where(f => !f.IsTemplate)
                     .Concat(instances)
                     .Where(f => f.Editable && !f.Explicit))
        {
            if (VariableOf(catalog, field, variable) is not { } found)
            {
                continue;
            }

            // A null variant stores an explicit null, so the field counts as set by this layer
            // even with no value.
            JsonPath.Set(values, field.Segments, found.Variant is null
                ? null
                : field.ParseLiteral(found.Variant, "the variable " + found.Variable));
            variables[field.Path] = found.Variable;
            // A field found through a variant attribute, not one of its own variables, marks its
            // section as having a chosen variant.
            if (!field.EnvironmentVariables.Contains(found.Variable))
            {
                chosen.Add(field.Section);
            }
        }

        // This runs last, once every field's variable is known, so only the fields still unset are
        // cleared.
        UnsetOutsideChosenVariant(catalog, values, variables, chosen);
        return new ConfigLayer(source, values) { Variables = variables };
    }

    private static void UnsetOutsideChosenVariant(
        ConfigSchema catalog,
        JsonObject values,
        Dictionary<string, string> names,
        HashSet<string> chosen)
    {
        // Once a section's variant is chosen from the environment, the section's other editable
        // fields are set to null so values from lower layers do not mix with the chosen variant.
        foreach (var field in catalog.Fields.Where(f =>
                     !f.IsTemplate && chosen.Contains(f.Section) && !names.ContainsKey(f.Path) && f.Editable))
        {
            JsonPath.Set(values, field.Segments, null);
            // A cleared field is credited to a variable already recorded for the same section.
            names[field.Path] = names.First(n => catalog.Find(n.Key)?.Section == field.Section).Value;
        }
    }

    // Synthesises the instances of each named-section template the supplied variables name. A
    // template whose name is absent from the set contributes nothing.
    private static IEnumerable<ConfigField> NamedLeaves(ConfigSchema catalog,
        IEnumerable<string> variableNames)
    {
        var set = variableNames.ToList();
        foreach (var template in catalog.Fields.Where(f => f.IsTemplate))
        {
            var index = template.NameAt!.Value;
            // Names look like HEAD__NAME__TAIL; with head "X__" and tail "__Y", "X__MY_ONE__Y"
            // gives the key "my-one".
            var head = SchemaScan.VariableOf(template.Segments.Take(index)) + "__";
            var tail = "__" + string.Join("__", template.Segments.Skip(index + 1)).ToUpperInvariant();
            foreach (var name in set.Where(n =>
                         n.Length > head.Length + tail.Length
                         && n.StartsWith(head, StringComparison.Ordinal)
                         && n.EndsWith(tail, StringComparison.Ordinal)))
            {
                var middle = name[head.Length..^tail.Length];
                var key = middle.ToLowerInvariant().Replace('_', '-');

                // A middle that does not form a valid name after lowercasing is skipped, not
                // reported.
                if (!SchemaScan.IsName(key))
                {
                    continue;
                }

                yield return template.Bind(key);
            }
        }
    }

    private static (string Variable, string Variant)? VariableOf(
        ConfigSchema catalog,
        ConfigField field,
        Func<string, string?> variable)
    {
        // The field's own variables come first and in their listed order; the first one that is
        // set and non-empty wins.
        foreach (var name in field.EnvironmentVariables)
        {
            var text = variable(name);
            if (text is null or "")
            {
                continue;
            }

            return (name, text);
        }

        // The variant attributes are checked only for a discriminator field sitting directly under
        // its section.
        if (!field.Discriminator || catalog.FindSection(field.Section) is not { } section
            || field.Segments.Count != section.GetSegments().Length + 1)
        {
            return null;
        }

        foreach (var attribute in section.Type.GetCustomAttributes(typeof(VariantFromEnvAttribute), false)
                     .Cast<VariantFromEnvAttribute>())
        {
            // An attribute applies when any of its variables is set and non-empty; it yields the
            // attribute's variant, not the variable's text.
            var set = attribute.Variables.FirstOrDefault(name =>
            {
                var text = variable(name);
                return text is not null && text.Length > 0;
            });
            if (set is not null)
            {
                return (set, attribute.Variant);
            }
        }

        return null;
    }

    /// <summary>The paths this layer sets, in catalog order.</summary>
    public IReadOnlyList<string> SetPaths(ConfigSchema catalog)
    {
        var paths = new List<string>();
        // Fields are matched against this layer's own values, and only those actually present
        // count as set.
        paths.AddRange(catalog.FieldsIn(new[] { Values })
            .Where(f => JsonPath.TryGet(Values, f.Segments, out _))
            .Select(f => f.Path));
        return paths;
    }
}
