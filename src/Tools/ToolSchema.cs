using System.Text.Json.Nodes;

namespace BridaVan.Tools;

/// <summary>
/// Construction helpers for the JSON-schema fragments the tool capabilities declare.
/// </summary>
internal static class ToolSchema
{
    /// <summary>
    /// An integer schema fragment with the given description.
    /// </summary>
    internal static JsonObject Integer(string description)
    {
        return new JsonObject
        {
            ["type"] = "integer",
            ["description"] = description,
        };
    }

    /// <summary>
    /// An integer schema fragment with the given description and default value.
    /// </summary>
    internal static JsonObject Integer(string description, int defaultValue)
    {
        var schema = Integer(description);
        // The default is written after the base fragment is built, so it sits beside the same type
        // and description keys the one-argument overload sets.
        schema["default"] = defaultValue;
        return schema;
    }
}
