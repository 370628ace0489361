using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Reads and writes a single config value: a secret reference is written as an object
/// with "type": "secret" and its "path"; any other value as a plain string. A plain
/// string read that is not a reference is taken as an OS keychain reference.
/// </summary>
public sealed class SecretRefValueConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var scalar = reader.GetString();
                // Null and "" pass through unchanged. Any other plain string that is not a
                // reference is read back as an OS keychain reference.
                return scalar is null or ""
                    ? scalar
                    : SecretRef.IsRef(scalar)
                        ? scalar
                        : SecretRef.ToOsKeychainRef(scalar);
            case JsonTokenType.StartObject:
                // ParseValue consumes the whole object and leaves the reader on its EndObject,
                // which is where a converter must stop.
                var obj = JsonElement.ParseValue(ref reader);
                return obj.TryGetProperty("type", out var type)
                       && type.ValueEquals("secret")
                       && obj.TryGetProperty("path", out var path)
                       && path.ValueKind == JsonValueKind.String
                    ? path.GetString()
                    : null;
            case JsonTokenType.Null:
                return null;
            default:
                // Numbers, booleans and arrays are skipped and read as null.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // Non-references, including null, are written as plain string values.
        if (!SecretRef.IsRef(value))
        {
            writer.WriteStringValue(value);
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("type", "secret");
        writer.WriteString("path", value);
        writer.WriteEndObject();
    }
}

/// <summary>
/// The map form of SecretRefValueConverter: each value is a plain string or, for a
/// secret reference, an object holding its path.
/// </summary>
public sealed class SecretRefDictionaryConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string>? Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected an object of config values.");

        var result = new Dictionary<string, string>();
        // Each pass starts on a property name, and the loop stops at the object's EndObject.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var key = reader.GetString()!;
            reader.Read();

            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    // An object that is not a secret reference leaves its key out of the map
                    // entirely.
                    if (SecretPath(ref reader) is { } path)
                        result[key] = path;

                    break;
                case JsonTokenType.String:
                    // Unlike SecretRefValueConverter, this converter keeps a plain string as it is
                    // and never turns it into a keychain reference.
                    if (reader.GetString() is { } scalar)
                        result[key] = scalar;

                    break;
                default:
                    // Values of any other kind are skipped and their keys are omitted.
                    reader.Skip();
                    break;
            }
        }

        return result;
    }

    /// <summary>The path a value object at the reader points at, or null when it is no reference.</summary>
    private static string? SecretPath(ref Utf8JsonReader reader)
    {
        var element = JsonElement.ParseValue(ref reader);
        return element.TryGetProperty("type", out var type)
               && type.ValueEquals("secret")
               && element.TryGetProperty("path", out var path)
               && path.ValueKind == JsonValueKind.String
            ? path.GetString() ?? ""
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<string, string> values,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, value) in values)
        {
            writer.WritePropertyName(key);
            if (SecretRef.IsRef(value))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "secret");
                writer.WriteString("path", value);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteStringValue(value);
            }
        }

        writer.WriteEndObject();
    }
}
