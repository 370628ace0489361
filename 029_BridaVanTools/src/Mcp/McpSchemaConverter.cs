using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Internal;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.Mcp
{
    /// <summary>
    /// Converts MCP tool input schemas (JSON Schema 2020-12) into the subset the Chat Completions
    /// API accepts as function parameters: the schema is a plain draft 7 <c>object</c> schema,
    /// and <c>$ref</c> must be inlined since it's not supported.
    /// </summary>
    internal static class McpSchemaConverter
    {
        private const string LocalPointerPrefix = "#/";

        internal static JsonObject ConvertInputSchema(string toolName, JsonElement inputSchema, ILogger logger)
        {
            // Boolean or missing schemas land here. An empty object schema keeps the tool usable.
            if (inputSchema.ValueKind != JsonValueKind.Object)
            {
                logger.LogWarning("MCP tool {ToolName} has a non-object input schema ({ValueKind}); using an empty object schema",
                    toolName, inputSchema.ValueKind);
                return EmptyObjectSchema();
            }

            // Copy into a mutable tree. Raw text of an object always parses to an object.
            var schema = JsonNode.Parse(inputSchema.GetRawText())!.AsObject();
            // Cycles and unresolvable or external pointers fall back to the unconverted schema, so
            // the tool is not dropped.
            try
            {
                return InlineRefs(schema);
            }
            catch (Exception e) when (Boundary.Tolerates(e))
            {
                logger.LogWarning(e, "Failed to inline $refs in the input schema of MCP tool {ToolName}; using the raw schema", toolName);
                return schema;
            }
        }

        internal static JsonObject InlineRefs(JsonObject schema)
        {
            return InlineNode(schema, schema, [])!.AsObject();
        }

        private static JsonObject EmptyObjectSchema() => new()
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(),
            ["required"] = new JsonArray(),
        };

        /// <summary>
        /// Builds a new tree and never changes the input. Pointers always resolve against the
        /// original document. activeRefs holds only the refs being expanded on the current path.
        /// </summary>
        private static JsonNode? InlineNode(JsonNode? node, JsonObject document, HashSet<string> activeRefs)
        {
            switch (node)
            {
                case JsonObject obj:
                    // An object with a string $ref is replaced entirely by its target. Any
                    // keywords beside $ref are discarded.
                    if (obj.TryGetPropertyValue("$ref", out var refNode) && refNode is JsonValue refValue
                        && refValue.TryGetValue<string>(out var reference))
                    {
                        // The same ref already on the current path means a cycle. Sibling branches
                        // may reuse a ref because it is removed in finally.
                        if (!activeRefs.Add(reference))
                        {
                            throw new InvalidDataException($"Cyclic $ref '{reference}'.");
                        }

                        try
                        {
                            // The target is inlined again so refs nested inside it expand too.
                            return InlineNode(ResolvePointer(document, reference), document, activeRefs);
                        }
                        finally
                        {
                            activeRefs.Remove(reference);
                        }
                    }

                    var converted = new JsonObject();
                    foreach (var (name, property) in obj)
                    {
                        converted[name] = InlineNode(property, document, activeRefs);
                    }

                    return converted;
                case JsonArray array:
                    var convertedArray = new JsonArray();
                    foreach (var item in array)
                    {
                        convertedArray.Add(InlineNode(item, document, activeRefs));
                    }

                    return convertedArray;
                default:
                    // Leaves are cloned because a JsonNode can belong to only one parent.
                    return node?.DeepClone();
            }
        }

        private static JsonNode ResolvePointer(JsonObject document, string reference)
        {
            // "#" refers to the whole document.
            if (reference == "#")
            {
                return document;
            }

            if (!reference.StartsWith(LocalPointerPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Only document-local $refs are supported, got '{reference}'.");
            }

            JsonNode current = document;
            foreach (var segment in reference[LocalPointerPrefix.Length..].Split('/'))
            {
                // Percent-decoding comes first, then ~1 before ~0, so "~01" becomes "~1" and not
                // "/". For example, "#/$defs/a~1b" resolves key "a/b" under "$defs".
                var key = Uri.UnescapeDataString(segment)
                    .Replace("~1", "/", StringComparison.Ordinal)
                    .Replace("~0", "~", StringComparison.Ordinal);
                // Array segments must be non-negative in-range integers. Any other missing segment
                // throws.
                current = current switch
                {
                    JsonObject obj when obj.TryGetPropertyValue(key, out var property) => property!,
                    JsonArray list when int.TryParse(key, out var index) && index >= 0 && index < list.Count => list[index]!,
                    _ => throw new InvalidDataException($"Cannot resolve $ref '{reference}': segment '{key}' not found."),
                };
            }

            return current;
        }
    }
}
