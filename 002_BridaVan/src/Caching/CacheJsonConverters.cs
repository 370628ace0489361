using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
///     Reads and writes <see cref="DateTimeOffset"/> timestamps in the Python SDK serialization format.
/// </summary>
/// <remarks>
///     Timestamps are written in UTC with a literal <c>Z</c> suffix. Fractional seconds are written with six
///     digits and omitted when the value falls on a whole second, so the serialized values look like
///     <c>2026-05-09T09:16:30.884901Z</c> or <c>2026-05-09T20:58:17Z</c>.
/// </remarks>
internal sealed class PythonDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token, so a null timestamp is reported here as a
        // JsonException.
        var value = reader.GetString()
            ?? throw new JsonException("Expected a timestamp string.");
        // AssumeUniversal makes a string without an offset count as UTC rather than local time. A
        // trailing Z parses to a zero offset either way.
        return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        var utc = value.ToUniversalTime();
        // The check runs on the UTC ticks. 30.884901 seconds takes the six-digit form and 17
        // seconds the short form. A fraction below one microsecond still takes the long form and
        // prints .000000.
        var hasFraction = utc.Ticks % TimeSpan.TicksPerSecond != 0;
        var format = hasFraction ? "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'";
        writer.WriteStringValue(utc.ToString(format, CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     Reads and writes the SDK-version cache file's tool-use trajectory steps.
/// </summary>
/// <remarks>
///     Only the <c>type</c>, <c>id</c>, <c>name</c>, <c>input</c>, <c>cache_control</c>, and
///     <c>visual_representation</c> fields of a step are read; other fields are ignored.
/// </remarks>
internal sealed class CachedToolUseBlockConverter : JsonConverter<ToolUseBlock>
{
    public override ToolUseBlock Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing into a node consumes the whole object, which leaves the reader past it. A JSON
        // null yields null and is rejected.
        if (JsonNode.Parse(ref reader)?.AsObject() is not { } node)
        {
            throw new JsonException("Expected a tool_use object.");
        }

        // A step with no type is accepted. Only a type that is present and is not tool_use is
        // rejected.
        if (node["type"]?.GetValue<string>() is { } type and not "tool_use")
        {
            throw new JsonException($"Trajectory steps must be of type 'tool_use', got '{type}'.");
        }

        var block = new ToolUseBlock
        {
            Id = node["id"]?.GetValue<string>() ?? throw new JsonException("Trajectory step is missing 'id'."),
            Name = node["name"]?.GetValue<string>()
                ?? throw new JsonException("Trajectory step is missing 'name'."),
            Input = node["input"] is JsonObject inputObject ? inputObject.DeepClone().AsObject() : new JsonObject(),
            CacheControl = node["cache_control"] is JsonObject ? CacheControl.Ephemeral : null,
            VisualRepresentation = node["visual_representation"]?.GetValue<string>()
        };
        return block;
    }

    public override void Write(Utf8JsonWriter writer, ToolUseBlock value, JsonSerializerOptions options)
    {
        // Keys are written in a fixed order: id, input, name, type. Null optional fields are left
        // out rather than written as null.
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WritePropertyName("input");
        value.Input.WriteTo(writer);
        writer.WriteString("name", value.Name);
        writer.WriteString("type", "tool_use");
        if (value.CacheControl is not null)
        {
            writer.WriteStartObject("cache_control");
            writer.WriteString("type", value.CacheControl.Type);
            writer.WriteEndObject();
        }
        if (value.VisualRepresentation is not null)
        {
            writer.WriteString("visual_representation", value.VisualRepresentation);
        }
        writer.WriteEndObject();
    }
}
