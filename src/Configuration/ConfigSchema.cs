namespace BridaVan.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// Everything the configuration consists of: every part found in the scanned assemblies, every setting found on it.
/// </summary>
public sealed class ConfigSchema
{
    private readonly List<ConfigSectionType> _sections;
    private readonly List<ConfigField> _fields;
    private readonly List<Assembly> _assemblies;

    private ConfigSchema(List<ConfigSectionType> sections, List<Assembly> assemblies)
    {
        _sections = sections;
        _assemblies = assemblies;
        // Settings are collected before the checks run, because the checks read Fields; a failing
        // check throws and leaves no catalog.
        _fields = sections.SelectMany(SchemaScan.FieldsOf).ToList();

        ConfigSchemaChecks.Check(this);
    }

    /// <summary>Builds the catalog from <paramref name="assemblies" />.</summary>
    /// <param name="assemblies">
    /// The assemblies to scan — the host's among them. The catalog asks the caller for them and from them deduces
    /// nothing: defining a part in an assembly does not name one.
    /// </param>
    public static ConfigSchema Scan(params IEnumerable<Assembly> assemblies)
    {
        // Duplicate assemblies are dropped so no part is found twice and reported as two sections
        // on one key.
        var all = assemblies.Distinct().ToList();

        return Of(all.SelectMany(a => a.GetExportedTypes()), all);
    }

    internal static ConfigSchema Of(IEnumerable<Type> types, List<Assembly>? assemblies = null)
    {
        // Only types that are configs and carry their own [ConfigKey] count as parts; the set is
        // also used to resolve parents.
        var parts = types
            .Where(t => typeof(IBridaVanConfig).IsAssignableFrom(t) && t.IsDefined(typeof(ConfigKeyAttribute), false))
            .ToHashSet();
        // Sections are ordered by key ordinally, which fixes the order of Sections, Fields and
        // DefaultsJson.
        var sections = parts
            .Select(t => SectionOf(t, parts))
            .OrderBy(s => s.Key, StringComparer.Ordinal)
            .ToList();
        // Without given assemblies, those of the found parts stand in, so a part-less type list
        // yields none.
        var found = assemblies ?? parts.Select(t => t.Assembly).Distinct().ToList();

        return new ConfigSchema(sections, found);
    }

    private static ConfigSectionType SectionOf(Type type, HashSet<Type> parts)
    {
        var path = PathOf(type, parts);
        var key = type.GetCustomAttribute<ConfigKeyAttribute>(false)!;
        // A part without a named default is its own default, so it must then be concrete with a
        // parameterless constructor.
        var defaultType = key.Default ?? type;

        // The default must be concrete, derive from the part and be constructible without
        // arguments, as CreateDefault needs.
        if (defaultType.IsAbstract || !type.IsAssignableFrom(defaultType) ||
            defaultType.GetConstructor(Type.EmptyTypes) is null)
        {
            throw new ConfigSchemaInvalidException(
                $"Part '{path}' needs a default: a concrete {type.Name} with a parameterless constructor.");
        }

        return new ConfigSectionType(path, type, defaultType, InlineOf(type, path))
        {
            Parent = ParentOf(type),
            Scopes = type.GetCustomAttribute<ScopesAttribute>(false),
        };
    }

    /// <summary>A part's path, from its own segment and its parent's.</summary>
    private static string PathOf(Type type, HashSet<Type> parts)
    {
        var segment = type.GetCustomAttribute<ConfigKeyAttribute>(false)!.Key;

        // A part names only one segment; dotted or non-camel keys are refused here, before the
        // parent is resolved.
        if (!SchemaScan.IsSegment(segment))
        {
            throw new ConfigSchemaInvalidException(
                $"{type.Name} names the key '{segment}', but a part names only its own segment, in camel case: " +
                "its path comes from its parent (IConfigPart<TParent>).");
        }

        var parent = ParentOf(type);

        if (parent == typeof(BridaVanConfig))
        {
            return segment;
        }

        if (!parts.Contains(parent))
        {
            throw new ConfigSchemaInvalidException(
                $"Part '{segment}' ({type.Name}) sits under {parent.Name}, which is no part of this catalog. " +
                "Give it a [ConfigKey], or scan its assembly too.");
        }

        // Recurses up through the parents, so a part under "net" with segment "proxy" gets
        // "net.proxy".
        return $"{PathOf(parent, parts)}.{segment}";
    }

    /// <summary>The part's parent, from the one <c>IConfigPart&lt;…&gt;</c> it implements.</summary>
    private static Type ParentOf(Type type)
    {
        var parents = type.GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConfigPart<>))
            .Select(i => i.GetGenericArguments()[0])
            .ToList();

        // Exactly one IConfigPart parent places a part; none or several leave its position
        // undefined and throw.
        return parents.Count switch
        {
            1 => parents[0],
            0 => throw new ConfigSchemaInvalidException(
                $"{type.Name} has a [ConfigKey] but is no part: implement IConfigPart<TParent> to place it in the " +
                "tree."),
            _ => throw new ConfigSchemaInvalidException(
                $"{type.Name} sits under {parents.Count} parents; a part has one."),
        };
    }

    private static string? InlineOf(Type type, string key)
    {
        var all = SchemaScan.Settable(type).ToList();
        // Only one settable property may exist when any is marked [Inline]; the section then holds
        // that value under its segment.
        var written = all.FirstOrDefault(p => p.IsDefined(typeof(InlineAttribute)));
        if (written is not null)
        {
            // An inline section holds its one value, no record, and is not polymorphic.
            if (all.Count != 1 || SchemaScan.IsRecord(written.PropertyType) ||
                type.IsDefined(typeof(JsonPolymorphicAttribute)))
            {
                throw new ConfigSchemaInvalidException(
                    $"Section '{key}' inlines {written.Name}, but an inline section holds exactly one value and " +
                    "nothing else.");
            }

            return SchemaScan.SegmentOf(written.Name);
        }

        return null;
    }

    /// <summary>Every section, ordered by key.</summary>
    public IReadOnlyList<ConfigSectionType> Sections => _sections;

    /// <summary>Every setting, ordered the way the sections are and each section's by its declaration.</summary>
    public IReadOnlyList<ConfigField> Fields => _fields;

    /// <summary>The assemblies scanned — the host's among them; they contain the settings.</summary>
    public IReadOnlyList<Assembly> Assemblies => _assemblies;

    /// <summary>The section with <paramref name="key" />, or <c>null</c> if there is none. Must be exact.</summary>
    public ConfigSectionType? FindSection(string key)
    {
        return _sections.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.Ordinal));
    }

    /// <summary>The first section whose part type <paramref name="type" /> is or derives from.</summary>
    public ConfigSectionType SectionOf(Type type)
    {
        return _sections.FirstOrDefault(s => s.Type.IsAssignableFrom(type)) ??
               throw new ArgumentException(type.Name + " is no section of this catalog.", nameof(type));
    }

    /// <summary>The section's settings, ordered as they are declared.</summary>
    public IEnumerable<ConfigField> FieldsOf(string key)
    {
        return _fields.Where(f => string.Equals(f.Section, key, StringComparison.Ordinal));
    }

    /// <summary><see cref="FieldsOf(string)" />, each expanded in <paramref name="roots" />.</summary>
    public IEnumerable<ConfigField> FieldsOf(string key, params IEnumerable<JsonObject> roots)
    {
        return FieldsOf(key).SelectMany(f => f.ExpandIn(roots));
    }

    /// <summary>Every setting, each expanded in <paramref name="roots" />.</summary>
    public IEnumerable<ConfigField> FieldsIn(params IEnumerable<JsonObject> roots)
    {
        var trees = roots.ToList();

        return _fields.SelectMany(f => f.ExpandIn(trees));
    }

    /// <summary>The setting bearing <paramref name="path" />, or <c>null</c> if there is none.</summary>
    public ConfigField? Find(string path)
    {
        // Surrounding whitespace is ignored; the segments themselves must match.
        var key = path.Trim();

        // A setting that is no template matches its path exactly, ignoring case.
        if (_fields.FirstOrDefault(f => !f.IsTemplate && string.Equals(f.Path, key, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            return exact;
        }

        var segments = key.Split('.');

        // Only templates with as many segments as the path can match; the first match in Fields
        // order wins.
        foreach (var template in _fields.Where(f => f.IsTemplate && f.Segments.Count == segments.Length))
        {
            // A template always has a name position, so NameAt is read without a check.
            var at = template.NameAt!.Value;

            // The segment at the name's place must be a name, and every other segment must match the template's.
            if (SchemaScan.IsName(segments[at]) &&
                Enumerable.Range(0, segments.Length)
                    .All(i => i == at || string.Equals(segments[i], template.Segments[i], StringComparison.OrdinalIgnoreCase)))
            {
                // The template is bound to the segment as written at the name position.
                return template.Bind(segments[at]);
            }
        }

        return null;
    }

    /// <summary>The setting bearing <paramref name="path" />; throws <see cref="UnknownSettingException" /> if there is none.</summary>
    public ConfigField Get(string path)
    {
        // The exception carries the trimmed path, the same one looked up.
        return Find(path) ?? throw new UnknownSettingException(path.Trim());
    }

    /// <summary>The tree the catalog takes for granted quite by itself — every section at its default.</summary>
    public JsonObject DefaultsJson()
    {
        JsonObject root = new();
        foreach (var section in _sections)
        {
            // Sections are placed in key order, so a parent is in the tree before the sections
            // nested beneath it.
            ConfigJson.PlaceSection(root, section, section.CreateDefault());
        }

        return root;
    }
}
