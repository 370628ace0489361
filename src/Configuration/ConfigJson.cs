using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BridaVan.Configuration;

/// <summary>
/// The one place that knows how configuration records become JSON, so
/// every reader and writer of the document agrees on its spelling.
///
/// Records serialize by reflection: the records are plain data and need
/// no generator.
/// </summary>
public static class ConfigJson
{
    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.General)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            RespectNullableAnnotations = true,
            AllowOutOfOrderMetadataProperties = true,
            WriteIndented = true,
        };
        // The resolver modifier is where ConfigVariants is attached to every type's contract.
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { ConfigVariants.AddTo },
        };
        // Enums are written as kebab-case names, and integer values are refused on reading, so a
        // number never stands in for an enum.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: false));
        // The options are frozen so the one shared instance cannot be changed by any caller.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>The options for reading and writing the document.</summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>A section as a JSON object, exactly as it is written.</summary>
    public static JsonObject SerializeSection(IBridaVanConfig section, Type sectionType)
    {
        return System.Text.Json.JsonSerializer.SerializeToNode(section, sectionType, Options)
            as JsonObject ?? throw new UnreachableException("A record serializes to a JSON object.");
    }

    /// <summary>
    /// The stored form of a section: an inline one as the field it owns,
    /// anything else as a whole object.
    /// </summary>
    public static JsonNode? SectionJson(IBridaVanConfig record, ConfigSectionType section)
    {
        var node = SerializeSection(record, section.Type);
        // An inline section is stored as the value of its one field, so a missing field stores as
        // null.
        return section.Inline is {} field ? node[field]?.DeepClone() : node;
    }

    /// <summary>
    /// The object that <paramref name="stored"/> stands for: an inline
    /// value wrapped as its field, anything else copied.
    /// </summary>
    public static JsonObject RecordJson(JsonNode? stored, ConfigSectionType section)
    {
        if (section.Inline is {} field)
        {
            // A null stored value becomes an empty object, so the record deserializes to its
            // defaults.
            return stored is not null ? new JsonObject { [field] = stored.DeepClone() } : new JsonObject();
        }
        // The stored object is cloned so the returned object can be changed without touching the
        // stored document.
        return stored is JsonObject content ? content.DeepClone().AsObject() : new JsonObject();
    }

    /// <summary>
    /// Sets a section's value: an object is merged into what is there, a
    /// single value replaces it, and no value removes it.
    /// </summary>
    public static void PlaceSection(JsonObject root, ConfigSectionType section, IBridaVanConfig record)
    {
        var node = SectionJson(record, section);
        if (node is JsonObject content)
        {
            // Merging keeps keys already at the section's path that the record did not write.
            JsonPath.Merge(root, section.GetSegments(), content);
        }
        else if (node is not null)
        {
            JsonPath.Set(root, section.GetSegments(), node);
        }
        else
        {
            JsonPath.Remove(root, section.GetSegments());
        }
    }

    /// <summary>
    /// Puts the default's discriminator first when the section type is
    /// polymorphic and the configured value omitted the discriminator.
    /// </summary>
    public static void FillDiscriminator(JsonObject node, ConfigSectionType section)
    {
        if (section.Type.GetCustomAttribute<JsonPolymorphicAttribute>() is not {} polymorphic)
        {
            return;
        }
        // System.Text.Json uses "$type" when the attribute names no discriminator property.
        string discriminator = polymorphic.TypeDiscriminatorPropertyName ?? "$type";
        if (node.ContainsKey(discriminator))
        {
            return;
        }
        if (SerializeSection(section.CreateDefault(), section.Type)[discriminator] is {} value)
        {
            // The discriminator goes first because the serializer expects it there unless
            // out-of-order metadata is allowed; inserting at 0 keeps that either way.
            node.Insert(0, discriminator, value.DeepClone());
        }
    }

    /// <summary>Reads a section, wherever it is declared.</summary>
    public static IBridaVanConfig DeserializeSection(JsonObject node, ConfigSectionType section, string origin)
    {
        try
        {
            // A JSON null deserializes to null, which is reported as an invalid document rather
            // than returned.
            return System.Text.Json.JsonSerializer.Deserialize(node, section.Type, Options) as IBridaVanConfig
                ?? throw new ConfigDocumentInvalidException(origin, $"section '{section.Key}' holds null", null);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // Serializer errors are wrapped with the section key and origin so the message names
            // where the bad value came from.
            throw new ConfigDocumentInvalidException(origin, $"section '{section.Key}': {exception.Message}", exception);
        }
    }

    public static T DeserializeSection<T>(JsonObject node, ConfigSectionType section, string origin) where T : class, IBridaVanConfig
    {
        return DeserializeSection(node, section, origin) as T
            ?? throw new ConfigDocumentInvalidException(origin, $"section '{section.Key}' is no {typeof(T).Name}", null);
    }
}
