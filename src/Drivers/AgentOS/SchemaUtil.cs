using System.Text.Json.Nodes;

namespace BridaVan.Drivers.AgentOS;

/// <summary>Small JSON-schema + argument-reading helpers used by the tool registry.</summary>
internal static class SchemaUtil
{
    public static JsonNode EmptyObject() => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(),
    };

    public static JsonNode Object((string Name, JsonNode Schema)[] properties, string[]? required = null)
    {
        // Later entries with the same name overwrite earlier ones, so a duplicate property keeps
        // the last schema given.
        var props = new JsonObject();
        foreach (var (name, schema) in properties)
        {
            props[name] = schema;
        }

        var obj = new JsonObject { ["type"] = "object", ["properties"] = props };
        // A null or empty list omits the "required" key entirely rather than emitting an empty
        // array.
        if (required is { Length: > 0 })
        {
            var reqArr = new JsonArray();
            foreach (var r in required)
            {
                reqArr.Add(r);
            }
            obj["required"] = reqArr;
        }
        return obj;
    }

    public static JsonNode IntSchema() => new JsonObject { ["type"] = "integer" };

    public static JsonNode StringSchema() => new JsonObject { ["type"] = "string" };

    public static JsonNode EnumSchema(params string[] values)
    {
        var arr = new JsonArray();
        foreach (var v in values)
        {
            arr.Add(v);
        }
        return new JsonObject { ["type"] = "string", ["enum"] = arr };
    }

    public static JsonNode KeyboardSchema() => Object(
        [
            ("key", StringSchema()),
            ("modifiers", new JsonObject { ["type"] = "array", ["items"] = StringSchema() }),
        ],
        ["key"]);

    /// <summary>
    /// A missing or JSON-null argument throws ArgumentException; a present value of the wrong JSON
    /// type fails inside GetValue instead.
    /// </summary>
    public static int RequireInt(JsonNode? args, string name) =>
        args?[name]?.GetValue<int>()
        ?? throw new ArgumentException($"Missing required argument '{name}'.");

    public static string RequireString(JsonNode? args, string name) =>
        args?[name]?.GetValue<string>()
        ?? throw new ArgumentException($"Missing required argument '{name}'.");

    /// <summary>Reads the shared <c>key</c> + <c>modifiers</c> argument pair used by keyboard tools.</summary>
    public static (string Key, IReadOnlyList<string>? Modifiers) ReadKey(JsonNode? args)
    {
        var key = RequireString(args, "key");
        // Modifiers are optional: absent or non-array yields null, not an empty list. A null
        // element inside the array throws.
        var modifiers = (args?["modifiers"] as JsonArray)?.Select(n => n!.GetValue<string>()).ToList();
        return (key, modifiers);
    }
}
