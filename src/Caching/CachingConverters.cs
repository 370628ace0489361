using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
/// Reads ISO timestamps (with fractional seconds and <c>Z</c>/offset, as written by the Python cache) into
/// <see cref="DateTimeOffset"/>, and writes them back as UTC ISO timestamps with microsecond precision.
/// </summary>
sealed class PythonDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// A string without an offset is taken as UTC, and one with Z or an offset keeps it. A JSON
    /// null throws JsonException.
    /// </summary>
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        DateTimeOffset.Parse(
            reader.GetString() ?? throw new JsonException("Expected a timestamp string."),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal);

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // whole seconds are written without a fraction, anything else with exactly six decimal places
        var utcTime = value.ToUniversalTime();
        // Ticks are 100 ns, so the six-place format drops the seventh digit. For example,
        // 0.1234567 s is written as .123456.
        var format = utcTime.Ticks % TimeSpan.TicksPerSecond == 0
            ? "yyyy-MM-dd'T'HH:mm:ss'Z'"
            : "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";
        writer.WriteStringValue(utcTime.ToString(format, CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Reads and writes cached trajectory steps as <see cref="ToolUseBlock"/> instances.
/// </summary>
sealed class CachedToolUseBlockConverter : JsonConverter<ToolUseBlock>
{
    public override ToolUseBlock Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing through the reader consumes the whole object and leaves the reader on its end
        // token, as the serializer requires. A JSON null throws.
        var node = JsonNode.Parse(ref reader)?.AsObject()
            ?? throw new JsonException("Expected a tool_use object.");
        EnsureToolUse(node);

        var block = new ToolUseBlock
        {
            Id = RequiredString(node, "id"),
            Name = RequiredString(node, "name")
        };
        // The input is cloned so the block owns it apart from the parsed tree. A missing or
        // non-object input becomes empty.
        block.Input = node["input"] is JsonObject input ? input.DeepClone().AsObject() : new JsonObject();
        // Any cache_control object maps to Ephemeral, whatever it contains.
        block.CacheControl = node["cache_control"] is JsonObject ? CacheControl.Ephemeral : null;
        block.VisualRepresentation = node["visual_representation"]?.GetValue<string>();
        return block;
    }

    static void EnsureToolUse(JsonObject node)
    {
        // A missing type is accepted. Only a different explicit type is rejected.
        var type = node["type"]?.GetValue<string>();
        if (type != null && type != "tool_use")
            throw new JsonException($"Trajectory steps must be of type 'tool_use', got '{type}'.");
    }

    static string RequiredString(JsonObject node, string property) =>
        node[property]?.GetValue<string>()
        ?? throw new JsonException($"Trajectory step is missing '{property}'.");

    public override void Write(Utf8JsonWriter writer, ToolUseBlock value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WritePropertyName("input");
        value.Input.WriteTo(writer);
        writer.WriteString("name", value.Name);
        writer.WriteString("type", "tool_use");
        // Optional properties are left out rather than written as null.
        if (value.CacheControl is { } cacheControl)
        {
            writer.WriteStartObject("cache_control");
            writer.WriteString("type", cacheControl.Type);
            writer.WriteEndObject();
        }
        if (value.VisualRepresentation is { } representation)
            writer.WriteString("visual_representation", representation);
        writer.WriteEndObject();
    }
}
