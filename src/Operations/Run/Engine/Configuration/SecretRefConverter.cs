using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// Configuration records (settings, MCP servers) serialize a values dictionary as a
/// flat JSON object of name → string. A secret is stored in the model as a flat
/// reference string, while the wire/stored form is an object: {"type":"secret","path":"…"}.
/// These converters map between the two. A literal string value passes through unchanged.
/// Reads both <c>key → string</c> (reference or literal) and the legacy
/// <c>key → {type,path}</c> form.
public sealed class SecretRefDictionaryConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Anything but an object throws JsonException, which McpConfig.Load turns into an empty
        // configuration.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected an object of config values.");
        }

        var result = new Dictionary<string, string>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            // The reader sits on the property name here. The next Read moves it onto the value.
            string name = reader.GetString()!;
            reader.Read();
            switch (reader.TokenType)
            {
                // An object whose type is not "secret" or whose path is not a string is consumed,
                // and its key is dropped.
                case JsonTokenType.StartObject:
                    // Legacy object form {"type":"secret","path":"…"} → flat reference.
                    if (SecretPath(ref reader) is { } path)
                    {
                        result[name] = path;
                    }

                    break;
                // Strings are kept as they are, whether they are references or literals.
                case JsonTokenType.String when reader.GetString() is { } value:
                    result[name] = value;
                    break;
                default:
                    // Numbers, booleans, arrays and null are skipped whole, nested content
                    // included, and their keys are dropped.
                    reader.Skip();
                    break;
            }
        }

        return result;
    }

    static string? SecretPath(ref Utf8JsonReader reader)
    {
        // ParseValue advances the reader past the whole object, so the loop resumes at the next
        // property.
        var element = JsonElement.ParseValue(ref reader);
        return element.TryGetProperty("type", out var type) && type.ValueEquals("secret") &&
               element.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String
            ? path.GetString() ?? ""
            : null;
    }

    // Writes in the object form {"type":"secret","path":"…"} for a reference
    // value and a plain string for everything else.
    public override void Write(Utf8JsonWriter writer, Dictionary<string, string> values, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (name, value) in values)
        {
            writer.WritePropertyName(name);
            // A reference written here as an object reads back as the same flat path string, so
            // the value survives a round trip.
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

/// Single string values: each is stored as a flat reference string, while a value
/// may arrive as a legacy secret object {"type":"secret","path":"…"}.
public sealed class SecretRefValueConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                {
                    // Unlike the dictionary converter, a non-empty string that is not a reference
                    // becomes a keychain reference. Null and empty strings stay as they are.
                    string? stored = reader.GetString();
                    // A legacy bare keychain key becomes a path-less flat reference.
                    return string.IsNullOrEmpty(stored) || SecretRef.IsRef(stored)
                        ? stored
                        : SecretRef.ToOsKeychainRef(stored);
                }
            case JsonTokenType.StartObject:
                var element = JsonElement.ParseValue(ref reader);
                // An object that is not a secret reference reads as null.
                return element.TryGetProperty("type", out var type) && type.ValueEquals("secret") &&
                       element.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String
                    ? path.GetString()!
                    : null;
            case JsonTokenType.Null:
                return null;
            default:
                // Any other token is consumed whole and the value becomes null.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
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
