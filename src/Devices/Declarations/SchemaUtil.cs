namespace BridaVan.Devices.Declarations;

using System.Text.Json.Nodes;

/// <summary>
/// JSON-Schema builders/helpers shared by device per-platform input-schemas.
/// </summary>
public static class SchemaUtil
{
    public static JsonNode EmptyObject()
        => new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };

    /// <summary>Builds an object schema from (name, schema) pairs, optionally listing required properties.</summary>
    public static JsonNode Object((string Name, JsonNode Schema)[] properties, string[]? required = null)
    {
        var props = new JsonObject();
        // A repeated name overwrites the earlier schema, so the last pair for a name wins.
        foreach (var (name, schema) in properties)
            props[name] = schema;
        var obj = new JsonObject { ["type"] = "object", ["properties"] = props };
        // A null or empty required list leaves the "required" key out entirely rather than
        // emitting an empty array.
        if (required is not null && required.Length > 0)
        {
            var req = new JsonArray();
            foreach (var r in required)
                req.Add(r);
            obj["required"] = req;
        }
        return obj;
    }

    public static JsonNode IntSchema() => new JsonObject { ["type"] = "integer" };
    public static JsonNode StringSchema() => new JsonObject { ["type"] = "string" };

    /// <summary>A string schema restricted to the given enum values.</summary>
    public static JsonNode EnumSchema(params string[] values)
    {
        var arr = new JsonArray();
        foreach (var v in values)
            arr.Add(v);
        return new JsonObject { ["type"] = "string", ["enum"] = arr };
    }

    /// <summary>The shared <c>keyboard</c> capability input schema: a key plus optional modifiers.</summary>
    public static JsonNode KeyboardSchema() => Object(
        [
            ("key", StringSchema()),
            ("modifiers", new JsonObject { ["type"] = "array", ["items"] = StringSchema() })
        ],
        ["key"]);

    /// <summary>
    /// A missing argument, a null args node or a JSON null all throw ArgumentException; a value
    /// present with the wrong type fails inside GetValue instead.
    /// </summary>
    public static int RequireInt(JsonNode? args, string name)
        => args?[name]?.GetValue<int>() ?? throw new ArgumentException($"Missing required argument '{name}'.");

    public static string RequireString(JsonNode? args, string name)
        => args?[name]?.GetValue<string>() ?? throw new ArgumentException($"Missing required argument '{name}'.");

    /// <summary>Reads the shared keyboard-capability args: <c>key</c> plus an optional <c>modifiers</c> array.</summary>
    public static (string Key, IReadOnlyList<string>? Modifiers) ReadKey(JsonNode? args)
    {
        var key = RequireString(args, "key");
        // Modifiers stay null when absent or not an array, unlike an empty list; a null element in
        // the array makes GetValue throw.
        var modifiers = (args?["modifiers"] as JsonArray)?.Select(n => n!.GetValue<string>()).ToList();
        return (key, modifiers);
    }
}
