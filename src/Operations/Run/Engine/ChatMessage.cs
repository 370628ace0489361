using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine;

/// One message in the in-memory conversation transcript -- the read model the message + tool-call channels
/// consume. Role + Content mirror the OpenAI chat shape, so
/// <see cref="AsText"/> gives the plain transcript view for a non-reader.
public sealed record ChatMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] JsonElement Content,
    [property: JsonPropertyName("images")] List<string>? Images = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [property: JsonPropertyName("at")] DateTimeOffset? At = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [property: JsonPropertyName("origin")] string? Origin = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [property: JsonPropertyName("target")] string? Target = null)
{
    /// <summary>Who wrote the row: "agent", "run" or "surface" (the <see cref="Origin"/>).</summary>
    [JsonIgnore]
    public string? Source => Origin;

    /// Plain-text view of the content: a bare string's value, else (Anthropic/`ConvertedCall` blocks) the `text`
    /// blocks' text, `[calls X]` markers for `tool_use` blocks, and each `tool_result` block's text concatenated.
    public string AsText()
    {
        if (Content.ValueKind == JsonValueKind.String)
            return Content.GetString() ?? "";
        // Anthropic-style messages keep their blocks in a nested content array, not in Content
        // itself.
        if (Content.ValueKind == JsonValueKind.Object &&
            Content.TryGetProperty("content", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var b in blocks.EnumerateArray())
                parts.AddRange(BlockText(b));
            // If no block yields text, for example only image blocks, the raw JSON is returned
            // instead of an empty string.
            if (parts.Count > 0) return string.Join("\n", parts);
        }
        // Numbers, arrays and objects without a content array come back as their raw JSON.
        return Content.GetRawText();
    }

    static IEnumerable<string> BlockText(JsonElement block)
    {
        // Blocks without a type, and blocks of unknown types, add no text.
        if (!block.TryGetProperty("type", out var t)) return Array.Empty<string>();
        return t.GetString() switch
        {
            "text" => TextPieces(block),
            "tool_use" => ToolUsePieces(block),
            "tool_result" => ToolResultPieces(block),
            _ => Array.Empty<string>(),
        };
    }

    static IEnumerable<string> TextPieces(JsonElement block) =>
        block.TryGetProperty("text", out var x) ? new[] { x.GetString() ?? "" } : Array.Empty<string>();

    static IEnumerable<string> ToolUsePieces(JsonElement block) =>
        block.TryGetProperty("name", out var n) ? new[] { $"[calls {n.GetString()}]" } : Array.Empty<string>();

    static IEnumerable<string> ToolResultPieces(JsonElement block)
    {
        // Only array-form content counts; a tool_result whose content is a plain string
        // contributes nothing.
        if (!block.TryGetProperty("content", out var arr) || arr.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var pieces = new List<string>();
        foreach (var p in arr.EnumerateArray())
            if (p.TryGetProperty("text", out var x)) pieces.Add(x.GetString() ?? "");
        return pieces;
    }
}
