using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.Mcp;

/// <summary>
/// Converts an MCP tool <c>inputSchema</c> into the JSON schema object form this library uses on
/// the wire and in its typed tool declarations.
/// </summary>
/// <remarks>
/// Local <c>$ref</c>s are inlined for supported standalone tool inputs. Inlining keeps the contract sent
/// to the Messages API focused on schemas the endpoint supports while still preserving the referenced
/// definitions at every use site.
/// </remarks>
internal static class McpSchemaConverter
{
    /// <summary>
    /// Always returns an object schema: a non-object input becomes an empty schema, and failed
    /// inlining falls back to the raw copy.
    /// </summary>
    internal static JsonObject ConvertInputSchema(string toolName, JsonElement inputSchema, ILogger logger)
    {
        if (inputSchema.ValueKind != JsonValueKind.Object)
        {
            logger.LogWarning("MCP tool {ToolName} has a non-object input schema ({ValueKind}); using an empty object schema", toolName, inputSchema.ValueKind);
            return EmptyObjectSchema();
        }

        // The schema is copied into a mutable node tree so inlining never touches the caller's
        // element.
        JsonObject schema = JsonNode.Parse(inputSchema.GetRawText())!.AsObject();
        try
        {
            return InlineRefs(schema);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to inline $refs in the input schema of MCP tool {ToolName}; using the raw schema", toolName);
            return schema;
        }
    }

    /// <summary>
    /// The root is also the document that "$ref" pointers are resolved against.
    /// </summary>
    internal static JsonObject InlineRefs(JsonObject schema) =>
        InlineNode(schema, schema, [])!.AsObject();

    private static JsonObject EmptyObjectSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(),
        ["required"] = new JsonArray(),
    };

    /// <summary>
    /// Returns a deep copy with local "$ref"s replaced by their targets; activeRefs holds the
    /// references on the current path so a cycle throws instead of recursing without end.
    /// </summary>
    private static JsonNode? InlineNode(JsonNode? node, JsonObject document, HashSet<string> activeRefs)
    {
        switch (node)
        {
            case JsonObject obj:
                // A node carrying a "$ref" replaces every key it declares (matching JSON Schema
                // semantics, where "$ref" takes precedence over sibling keywords).
                if (obj.TryGetPropertyValue("$ref", out JsonNode? refNode) && refNode is JsonValue refValue
                    && refValue.TryGetValue(out string? reference))
                {
                    // A reference already on the current path is a cycle; the same reference used
                    // again in a sibling branch is allowed.
                    if (!activeRefs.Add(reference))
                    {
                        throw new InvalidOperationException($"Cyclic $ref '{reference}'.");
                    }

                    try
                    {
                        return InlineNode(ResolvePointer(document, reference), document, activeRefs);
                    }
                    finally
                    {
                        // Removed again so sibling branches may use the same reference.
                        activeRefs.Remove(reference);
                    }
                }

                JsonObject result = [];
                foreach ((string key, JsonNode? child) in obj)
                {
                    result[key] = InlineNode(child, document, activeRefs);
                }

                return result;

            case JsonArray array:
                JsonArray clone = [];
                foreach (JsonNode? item in array)
                {
                    clone.Add(InlineNode(item, document, activeRefs));
                }

                return clone;

            default:
                return node?.DeepClone();
        }
    }

    /// <summary>
    /// Resolves a JSON Pointer fragment such as "#/$defs/Item"; "#" alone means the whole document.
    /// </summary>
    private static JsonNode ResolvePointer(JsonObject document, string reference)
    {
        if (reference == "#")
        {
            return document;
        }

        if (!reference.StartsWith("#/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Only document-local $refs are supported, got '{reference}'.");
        }

        JsonNode? current = document;
        foreach (string raw in reference[2..].Split('/'))
        {
            // Percent-decoding comes first, then "~1" before "~0", so "~01" becomes "~1" and not
            // "/".
            string segment = Uri.UnescapeDataString(raw).Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
            current = current switch
            {
                JsonObject obj when obj.TryGetPropertyValue(segment, out JsonNode? node) => node,
                JsonArray arr when int.TryParse(segment, out int index) && index >= 0 && index < arr.Count => arr[index],
                _ => throw new InvalidOperationException($"Cannot resolve $ref '{reference}': segment '{segment}' not found."),
            };
        }

        return current!;
    }
}
