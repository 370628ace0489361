using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BridaVan.Configuration;

/// <summary>
///     Reads a section's structure, record by record, property by property: every settable
///     property of a config record, nested records, maps of records under <c>*</c>, and the
///     variants of a polymorphic type under its discriminator - each leaf with its default and
///     what its attributes say about it.
/// </summary>
internal static partial class SchemaScan
{
    /// <summary>Every variable a setting derives is spelled with this.</summary>
    public const string VariablePrefix = "BRIDAVAN_";

    /// <summary>
    ///     The discriminator's name where the type's <see cref="JsonPolymorphicAttribute"/> names none.
    /// </summary>
    private const string DefaultDiscriminator = "$type";

    /// <summary>Joins a variable's levels.</summary>
    public const string LevelSeparator = "__";

    /// <summary>
    ///     Reads a section's structure: every setting the code declares, with its default. The
    ///     section's default object is built from <see cref="ConfigSectionType.CreateDefault"/> and
    ///     placed at the section's key through <see cref="ConfigJson.PlaceSection"/>; the walk reads
    ///     each leaf's default out of it at the leaf's path.
    /// </summary>
    /// <remarks>A record's properties walk in declaration order.</remarks>
    public static IEnumerable<ConfigField> FieldsOf(ConfigSectionType section)
    {
        var prefix = section.GetSegments();
        var defaults = new JsonObject();
        // The default object is placed at the section's full key, so each leaf's default is read
        // by its full path, which starts at that key.
        ConfigJson.PlaceSection(defaults, section, section.CreateDefault());

        // The walk starts with no conditions and no replace unit. A [Replace] type sets the
        // replace unit to its own prefix, and every path below it inherits that.
        return Walk(section.Type, new WalkContext(section.Key, defaults), prefix, [], null);
    }

    /// <summary>A type is a config record when it implements <see cref="IBridaVanConfig"/>.</summary>
    public static bool IsRecord(Type type) => typeof(IBridaVanConfig).IsAssignableFrom(type);

    /// <summary>A property's name in the configuration file: camel case - <c>OnEmpty</c>, <c>MaxBackups</c>.</summary>
    public static string SegmentOf(string propertyName) => JsonNamingPolicy.CamelCase.ConvertName(propertyName);

    /// <summary>A segment's name: a lower-case letter, then letters and digits - <c>maxBackups</c>, <c>x509</c>.</summary>
    public static bool IsSegment(string segment) => SegmentPattern().IsMatch(segment);

    /// <summary>
    /// The 1000 is the regex timeout in milliseconds. A match that runs longer throws instead of
    /// hanging.
    /// </summary>
    [GeneratedRegex("^[a-z][A-Za-z0-9]*$", RegexOptions.None, 1000)]
    private static partial Regex SegmentPattern();

    /// <summary>
    ///     Every declared setting on a record type: a public instance property that can be read,
    ///     whose <c>set</c> accessor is public, that has no index parameters and no <c>[JsonIgnore]</c>.
    /// </summary>
    public static IEnumerable<PropertyInfo> Settable(Type type, BindingFlags scope = BindingFlags.Default) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public | scope)
            .Where(p => p.CanRead
                        && p.SetMethod is { IsPublic: true }
                        && p.GetIndexParameters().Length == 0
                        && !p.IsDefined(typeof(JsonIgnoreAttribute)));

    /// <summary>
    ///     Everything the code declares settable under a type: a polymorphic type's variants, or a
    ///     record's own properties.
    /// </summary>
    private static IEnumerable<ConfigField> Walk(
        Type type,
        WalkContext context,
        string[] prefix,
        ConfigCondition[] conditions,
        string[]? replaced
    )
    {
        // Every path below a [Replace] type carries that type's prefix as its replace unit.
        if (type.IsDefined(typeof(ReplaceAttribute), false)) replaced = prefix;

        var polymorphic = type.GetCustomAttribute<JsonPolymorphicAttribute>();
        // A polymorphic type walks only through Variants. Its own properties are read there as the
        // fields common to every variant.
        if (polymorphic is null) return Properties(Settable(type), context, prefix, conditions, replaced);

        return Variants(type, polymorphic, context, prefix, conditions, replaced);
    }

    /// <summary>
    ///     The fields of each property: a map's record walks under <c>*</c>, a nested record walks
    ///     under the property's segment, anything else is a leaf.
    /// </summary>
    private static IEnumerable<ConfigField> Properties(
        IEnumerable<PropertyInfo> properties,
        WalkContext context,
        string[] prefix,
        ConfigCondition[] conditions,
        string[]? replaced
    )
    {
        foreach (var property in properties)
        {
            var segments = SegmentsOf(property, context, prefix);
            var mapValue = MapValueOf(property.PropertyType);
            if (mapValue is not null)
            {
                // A map's record is walked under a "*" segment. A second map below it would put a
                // second "*" in the path, which this rejects.
                if (prefix.Any(s => s == "*"))
                    throw new ConfigSchemaInvalidException(
                        $"{property.DeclaringType?.Name}.{property.Name} is a map inside a map; a map holds records with leaves.");

                // "*" stands for any entry name. Each path through it has NameAt set and no
                // derived variable.
                foreach (var field in Walk(mapValue, context, [.. segments, "*"], conditions, replaced))
                    yield return field;
            }
            else if (IsRecord(property.PropertyType))
            {
                foreach (var field in Walk(property.PropertyType, context, segments, conditions, replaced))
                    yield return field;
            }
            else
            {
                yield return Leaf(property, context, segments, conditions, replaced);
            }
        }
    }

    /// <summary>
    ///     A map's record type: the value type of an <see cref="IReadOnlyDictionary{TKey,TValue}"/>
    ///     keyed by <c>string</c>, or <c>null</c> when the type is no such map.
    /// </summary>
    public static Type? MapValueOf(Type type)
    {
        // Only the exact IReadOnlyDictionary<,> interface is a map. A Dictionary<,> property or
        // another implementing type is not matched here.
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(IReadOnlyDictionary<,>)) return null;

        var arguments = type.GetGenericArguments();
        if (arguments[0] != typeof(string)) return null;
        if (IsRecord(arguments[1])) return arguments[1];

        // Any string-keyed read-only map whose value is no record fails the scan; it is never
        // treated as a leaf.
        throw new ConfigSchemaInvalidException(
            $"A map of {arguments[1].Name} holds no records; a map's values are config records.");
    }

    /// <summary>A map entry's name: <c>[a-z][a-z0-9]*(-[a-z0-9]+)*</c>.</summary>
    public static bool IsName(string name) => NamePattern().IsMatch(name);

    /// <summary>
    /// Hyphens may only join runs of letters or digits. "a-b" matches, while "a-", "-a" and "a--b"
    /// do not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", RegexOptions.None, 1000)]
    private static partial Regex NamePattern();

    /// <summary>The index of the first <c>*</c> in a path, or <c>null</c> when it has none.</summary>
    private static int? NameAtOf(string[] segments)
    {
        var at = Array.IndexOf(segments, "*");
        return at < 0 ? null : at;
    }

    /// <summary>A derived leaf's variable: none while the path passes a <c>*</c> - no instance names one value.</summary>
    private static string[] DerivedVariables(string[] segments)
        => NameAtOf(segments).HasValue ? [] : [VariableOf(segments)];

    /// <summary>
    ///     A property's path: its segment below the prefix, or the prefix itself for an
    ///     <c>[Inline]</c> property, which only a section's own property may be.
    /// </summary>
    private static string[] SegmentsOf(PropertyInfo property, WalkContext context, string[] prefix)
    {
        // A segment is the camel-cased property name. MaxBackups becomes "maxBackups".
        if (!property.IsDefined(typeof(InlineAttribute))) return [.. prefix, SegmentOf(property.Name)];

        // The prefix is as long as the section key's dotted parts only at the section's own level.
        // For key "a.b", an inline property is accepted only with a two-segment prefix.
        if (prefix.Length != context.Section.Split('.').Length)
            throw new ConfigSchemaInvalidException(
                $"{property.DeclaringType?.Name}.{property.Name} is inline, but only a section's own property can be.");

        // An inline property's children take the parent's path, so its leaves appear as if
        // declared on the section itself.
        return prefix;
    }

    /// <summary>
    ///     A polymorphic type's fields: its discriminator, a leaf whose allowed values are the
    ///     variants' tags; the properties the type itself declares; and each variant's own
    ///     properties under a condition on its tag, merged where variants share a path.
    /// </summary>
    private static IEnumerable<ConfigField> Variants(
        Type type,
        JsonPolymorphicAttribute polymorphic,
        WalkContext context,
        string[] prefix,
        ConfigCondition[] conditions,
        string[]? replaced
    )
    {
        // The discriminator sits at the type's own prefix, beside its properties. It is required
        // and typed as a string whatever its variants are.
        string[] segments = [.. prefix, polymorphic.TypeDiscriminatorPropertyName ?? DefaultDiscriminator];
        var path = string.Join('.', segments);
        var variants = ConfigVariants.Of(type).Select(v => (Tag: v.Name, v.Type)).ToList();
        yield return new ConfigField
        {
            Path = path,
            Segments = segments,
            Section = context.Section,
            ValueType = typeof(string),
            Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description,
            Discriminator = true,
            Required = true,
            AppliesAfterRestart = type.IsDefined(typeof(AppliesAfterRestartAttribute)),
            NameAt = NameAtOf(segments),
            ReplaceUnit = replaced,
            EnvironmentVariables = DerivedVariables(segments),
            AllowedValues = new EquatableArray<string>([.. variants.Select(v => v.Tag)]),
            Conditions = conditions,
            Default = JsonPath.Get(context.Defaults, segments)?.DeepClone(),
        };

        // The properties the polymorphic type declares itself hold for every variant.
        var common = Settable(type).ToList();
        foreach (var field in Properties(common, context, prefix, conditions, replaced))
            yield return field;

        // Variant properties are matched to the common ones by CLR name. A variant property of the
        // same name is skipped, so the common field is not emitted twice.
        var commonNames = common.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);

        // Every variant's own properties, each under its tag; a path several variants declare merges.
        var declared = variants.SelectMany(v => Properties(
            Settable(v.Type).Where(p => !commonNames.Contains(p.Name)), context, prefix,
            [.. conditions, new ConfigCondition(path, v.Tag)], replaced));

        // Grouping by path merges paths several variants declare into one field. Paths unique to a
        // variant pass through as they are.
        foreach (var field in declared
            .GroupBy(f => f.Path, StringComparer.Ordinal)
            .Select(g => Shared(g, conditions.Length)))
            yield return field;
    }

    /// <summary>
    ///     Merges the leaves several variants declare at one path into one: their types and secrecy
    ///     must agree; the condition at <paramref name="at"/> names every declaring variant; the leaf
    ///     is <see cref="ConfigField.Required"/> if any variant requires it, and
    ///     <see cref="ConfigField.RequiredIn"/> names those that do unless all do.
    /// </summary>
    private static ConfigField Shared(IGrouping<string, ConfigField> declared, int at)
    {
        var group = declared.ToList();
        var first = group[0];
        // A path only one variant declares keeps its single tag condition unchanged.
        if (group.Count == 1) return first;

        // A shared leaf keeps the first variant's record apart from the merged fields. That holds
        // only if every variant agrees on type and secrecy, so any disagreement fails the scan.
        if (group.Any(f => f.ValueType != first.ValueType || f.Secret != first.Secret))
            throw new ConfigSchemaInvalidException(
                $"The variants declare '{first.Path}' with different types or secrecy; a shared setting is declared alike.");

        // Each variant's own fields carry one extra condition, at index conditions.Length, naming
        // its tag; the merge reads the tags from that slot. The outer conditions before it are the
        // same for every variant.
        var tags = group.Select(f => f.Conditions[at].Value).ToList();
        var required = group.Where(f => f.Required).Select(f => f.Conditions[at].Value).ToList();
        // The first variant's tag stays the condition's Value and the others go to Others. For
        // variants a, b and c sharing a path, the result is Value a with Others [b, c].
        var discriminated = first.Conditions[at] with { Others = new EquatableArray<string>([.. tags.Skip(1)]) };
        return first with
        {
            Conditions = new EquatableArray<ConfigCondition>([.. first.Conditions.Take(at), discriminated, .. first.Conditions.Skip(at + 1)]),
            Required = required.Count > 0,
            RequiredIn = required.Count == tags.Count ? null : required,
        };
    }

    private static ConfigField Leaf(PropertyInfo property, WalkContext context, string[] segments,
        ConfigCondition[] conditions, string[]? replaced)
    {
        var path = string.Join('.', segments);
        var range = CheckLeaf(property, path);

        var field = new ConfigField
        {
            Path = path,
            Segments = segments,
            Section = context.Section,
            ValueType = property.PropertyType,
            Description = property.GetCustomAttribute<DescriptionAttribute>()?.Description,
            Secret = property.IsDefined(typeof(SecretAttribute)),
            Editable = IsEditable(property),
            Explicit = property.IsDefined(typeof(ExplicitAttribute)),
            Host = IsHost(property),
            Required = IsRequired(property),
            AppliesAfterRestart = AppliesAfterRestart(property),
            NameAt = NameAtOf(segments),
            ReplaceUnit = replaced,
            EnvironmentVariables = VariablesOf(property, segments, context.Section),
            AppSetting = NameAtOf(segments) is null
                ? property.GetCustomAttribute<AppSettingAttribute>()?.Key
                : null,
            AllowedValues = AllowedValuesOf(property.PropertyType),
            Conditions = conditions,
            Default = JsonPath.Get(context.Defaults, segments)?.DeepClone(),
            Minimum = range is null ? null : Bound(range.Minimum),
            Maximum = range is null ? null : Bound(range.Maximum),
            MinLength = MinLengthOf(property),
            MaxLength = MaxLengthOf(property),
            Pattern = property.GetCustomAttribute<RegularExpressionAttribute>()?.Pattern
        };

        return field;
    }

    /// <summary>
    ///     Checks that a leaf's type is one a parser reads, and that a <c>[Range]</c> whose operand
    ///     is neither <c>int</c> nor <c>double</c> parses its bounds in the invariant culture.
    /// </summary>
    private static RangeAttribute? CheckLeaf(PropertyInfo property, string path)
    {
        if (!ConfigField.Supports(property.PropertyType))
            throw new ConfigSchemaInvalidException(
                $"The setting '{path}' ({property.DeclaringType?.Name}.{property.Name}) is a {property.PropertyType.Name}, which no parser reads.");

        var range = property.GetCustomAttribute<RangeAttribute>();
        // Bounds of int and double operands are numbers already. Any other operand carries its
        // bounds as text, which is parsed in the current culture unless this flag is set.
        if (range is not null && range.OperandType != typeof(int) && range.OperandType != typeof(double) &&
            !range.ParseLimitsInInvariantCulture)
            throw new ConfigSchemaInvalidException(
                $"The [Range] of '{path}' needs ParseLimitsInInvariantCulture = true, or its bounds depend on the machine's culture.");

        return range;
    }

    /// <summary>
    ///     A leaf's variables: its derived variable, then its <c>[Env]</c> names that apply to any
    ///     section or to this one. An <c>[Explicit]</c> or non-editable leaf, or one whose path
    ///     passes a <c>*</c>, has none.
    /// </summary>
    private static string[] VariablesOf(PropertyInfo property, string[] segments, string section)
    {
        // An Explicit leaf gets neither its derived variable nor its Env names, even when it is
        // editable.
        if (property.IsDefined(typeof(ExplicitAttribute))) return [];

        // The derived variable always comes first, ahead of the Env names.
        return !IsEditable(property) || NameAtOf(segments) is not null
            ? []
            :
            [
                VariableOf(segments),
                .. property.GetCustomAttributes<EnvAttribute>()
                    .Where(a => a.Section == null || a.Section == section)
                    .Select(a => a.Name),
            ];
    }

    /// <summary>
    ///     A host property carries <c>[Url]</c> or <c>[Host]</c>, or is typed <see cref="Uri"/>.
    /// </summary>
    private static bool IsHost(PropertyInfo property)
        => property.IsDefined(typeof(UrlAttribute)) || property.IsDefined(typeof(HostAttribute))
                                        || (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) == typeof(Uri);

    private static bool IsEditable(PropertyInfo property)
        => property.GetCustomAttribute<EditableAttribute>()?.AllowEdit ?? true;

    private static bool IsRequired(PropertyInfo property)
        => property.IsDefined(typeof(RequiredMemberAttribute))
           || property.IsDefined(typeof(RequiredAttribute));

    /// <summary>A property's <c>[AppliesAfterRestart]</c>, or its declaring type's.</summary>
    private static bool AppliesAfterRestart(PropertyInfo property)
        => property.IsDefined(typeof(AppliesAfterRestartAttribute))
           || (property.DeclaringType?.IsDefined(typeof(AppliesAfterRestartAttribute), true) ?? false);

    /// <summary>A <c>[Range]</c> bound as culture-invariant text.</summary>
    private static string? Bound(object? bound) => bound is IFormattable format
        ? format.ToString(null, CultureInfo.InvariantCulture)
        : bound?.ToString();

    /// <summary>A property's <c>[StringLength]</c> minimum, or <c>[Length]</c>'s, or <c>[MinLength]</c>'s.</summary>
    private static int? MinLengthOf(PropertyInfo property)
        => property.GetCustomAttribute<StringLengthAttribute>() is { } range
            ? range.MinimumLength
            : property.GetCustomAttribute<LengthAttribute>()?.MinimumLength
              ?? property.GetCustomAttribute<MinLengthAttribute>()?.Length;

    private static int? MaxLengthOf(PropertyInfo property)
        => property.GetCustomAttribute<StringLengthAttribute>() is { } range
            ? range.MaximumLength
            : property.GetCustomAttribute<LengthAttribute>()?.MaximumLength
              ?? property.GetCustomAttribute<MaxLengthAttribute>()?.Length;

    /// <summary>
    ///     A path's variable: the prefix, then the segments joined by <see cref="LevelSeparator"/>,
    ///     every hyphen an underscore, in upper case.
    /// </summary>
    public static string VariableOf(IEnumerable<string> segments)
        => VariablePrefix + string.Join(LevelSeparator, segments).Replace('-', '_').ToUpperInvariant();

    /// <summary>
    ///     What a leaf may hold: a <c>bool</c>'s two names, an enum's members' names (their
    ///     <see cref="JsonStringEnumMemberNameAttribute"/>, else kebab case), and nothing else.
    ///     A nullable value's underlying type's.
    /// </summary>
    private static string[] AllowedValuesOf(Type propertyType)
    {
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // Booleans are listed in lower case as "true" and "false", not .NET's "True" and "False".
        if (type == typeof(bool)) return [bool.TrueString.ToLowerInvariant(), bool.FalseString.ToLowerInvariant()];
        if (!type.IsEnum) return [];

        // Only public static fields are enum members, so the enum's value__ backing field is left
        // out. A member named MaxBackups is listed as "max-backups" unless its attribute names it.
        return type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => f.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name
                         ?? JsonNamingPolicy.KebabCaseLower.ConvertName(f.Name))
            .ToArray();
    }

    /// <summary>One walk's context, threaded through the recursion.</summary>
    /// <param name="Section">The tree key of the section being walked.</param>
    /// <param name="Defaults">The section's default object, paths below read from it.</param>
    private sealed record WalkContext(string Section, JsonObject Defaults);
}
