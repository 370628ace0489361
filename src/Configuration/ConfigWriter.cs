using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>Writes a section back into the raw configuration, keeping references that still resolve
/// to the same value and leaving out values equal to their defaults.</summary>
internal static class ConfigWriter
{
    public sealed record Context(JsonObject? Spelled = null, JsonObject? SpelledResolved = null);

    /// <summary>
    /// Fills the section into an empty tree first, so each field's new value can be read by path
    /// and compared with its default.
    /// </summary>
    public static void WriteSection(JsonObject raw, ConfigSchema catalog, ConfigSectionType section, IBridaVanConfig record, Context context)
    {
        var node = new JsonObject();
        ConfigJson.PlaceSection(node, section, record);
        // A template section is dropped whole, so entries removed from the named map do not
        // survive.
        ClearNamedMap(raw, catalog, section);
        foreach (var field in catalog.FieldsOf(section.Key, [node]))
        {
            // Every field is cleared before writing, so a field now inactive or at its default
            // leaves nothing behind.
            JsonPath.Remove(raw, field.Segments);

            JsonNode? value = field.IsActiveIn(node) ? JsonPath.Get(node, field.Segments) : null;
            if (WrittenValue(value, At(context.Spelled, field), At(context.SpelledResolved, field), field.Default) is { } write)
                JsonPath.Set(raw, field.Segments, write);
        }
        JsonPath.Prune(raw);
    }

    private static void ClearNamedMap(JsonObject raw, ConfigSchema catalog, ConfigSectionType section)
    {
        if (catalog.FieldsOf(section.Key).Any(f => f.IsTemplate))
            JsonPath.Remove(raw, section.GetSegments());
    }

    private static JsonNode? At(JsonObject? tree, ConfigField field) =>
        tree is null ? null : JsonPath.Get(tree, field.Segments);

    /// <summary>An earlier spelling with a reference is kept where it still resolves to the value; a value
    /// equal to the baseline that was not spelled before is left out; anything else is written as a literal.</summary>
    private static JsonNode? WrittenValue(JsonNode? value, JsonNode? earlier, JsonNode? earlierResolved, JsonNode? baseline)
    {
        // A reference is kept only while it resolves to the new value; once the value differs it
        // is replaced by a literal.
        if (earlier is JsonValue reference && reference.TryGetValue(out string? raw) && ConfigReference.IsSpelledWithReference(raw) &&
            JsonNode.DeepEquals(earlierResolved, value))
        {
            return reference.DeepClone();
        }
        if (value is null)
        {
            return null;
        }
        // A value equal to its default is left out unless it was spelled before, so a setting the
        // user wrote down stays written.
        if (earlier is null && JsonNode.DeepEquals(value, baseline))
        {
            return null;
        }
        return Literal(value);
    }

    /// <summary>A copy of the value, with a string escaped so it is not read as a reference.</summary>
    private static JsonNode Literal(JsonNode value) =>
        value is JsonValue { } v && v.TryGetValue(out string? text)
            ? JsonValue.Create(ConfigReference.Escape(text))!
            : value.DeepClone();
}
