using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Configuration;

/// <summary>
/// Finds the variant types a polymorphic section may take, from its JsonDerivedType attributes and
/// from [ConfigVariant] types in its own assembly, so System.Text.Json can read and write them.
/// </summary>
public static class ConfigVariants
{
    /// <summary>
    /// One scan per base type; the list is computed once and shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyList<(string Name, Type Type)>> Cache = new();

    public static IReadOnlyList<(string Name, Type Type)> Of(Type baseType) =>
        Cache.GetOrAdd(baseType, Scan);

    public static string NameOf(IBridaVanConfig record)
    {
        return record.GetType().GetCustomAttribute<ConfigVariantAttribute>()?.Name
            ?? throw new ConfigSchemaInvalidException(record.GetType().Name + " names no variant: mark it [ConfigVariant].");
    }

    /// <summary>
    /// Listed variants come first, then scanned ones in declaration order, so the result is stable
    /// between runs.
    /// </summary>
    private static IReadOnlyList<(string Name, Type Type)> Scan(Type baseType)
    {
        var variants = new List<(string Name, Type Type)>();
        variants.AddRange(baseType.GetCustomAttributes<JsonDerivedTypeAttribute>().Select(a =>
            (a.TypeDiscriminator as string ?? throw new ConfigSchemaInvalidException("A variant of " + baseType.Name + " needs a text discriminator."),
                a.DerivedType)));
        // A type both listed and marked is counted twice here with the same name only if its names
        // match, and any repeated name throws.
        variants.AddRange(baseType.Assembly.GetTypes()
            .Where(t => t is not null && !t.IsAbstract && t != baseType && baseType.IsAssignableFrom(t))
            .OrderBy(t => t.MetadataToken)
            .Select(t => (Name: t.GetCustomAttribute<ConfigVariantAttribute>()?.Name, Type: t))
            .Where(v => v.Name is not null)
            .Select(v => (v.Name!, v.Type)));
        // Names compare ordinally, so "Disk" and "disk" are two distinct variants.
        var duplicate = variants.GroupBy(v => v.Name, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new ConfigSchemaInvalidException($"Two variants of {baseType.Name} are named '{duplicate.Key}'.");
        }
        return variants;
    }

    /// <summary>
    /// Meant as a type-info modifier: types that are not objects or not marked [JsonPolymorphic]
    /// pass through untouched.
    /// </summary>
    public static void AddTo(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != JsonTypeInfoKind.Object
            || typeInfo.Type.GetCustomAttribute<JsonPolymorphicAttribute>() is not { } polymorphic)
        {
            return;
        }

        // Keeps options already set by the resolver; otherwise the discriminator property defaults
        // to "$type".
        typeInfo.PolymorphismOptions ??= new JsonPolymorphismOptions
        {
            TypeDiscriminatorPropertyName = polymorphic.TypeDiscriminatorPropertyName ?? "$type",
        };
        // Types already registered are skipped, since adding a derived type twice makes the
        // options invalid.
        var known = typeInfo.PolymorphismOptions.DerivedTypes.Select(d => d.DerivedType).ToHashSet();
        foreach (var (name, type) in Of(typeInfo.Type).Where(v => !known.Contains(v.Type)))
        {
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(type, name));
        }
    }
}
