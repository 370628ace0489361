using System.Text.Json.Nodes;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// The JSON-schema fragments the Store tools declare for their parameters (the same shape as the drivers'
/// <c>ToolSchema</c>): a type and a description.
/// </summary>
internal static class JsonSchema
{
    public static JsonObject String(string description) => new() { ["type"] = "string", ["description"] = description };

    public static JsonObject Integer(string description) => new() { ["type"] = "integer", ["description"] = description };
}
