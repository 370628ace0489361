using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Reason why the model stopped producing its response.
/// </summary>
[JsonConverter(typeof(StopReasonConverter))]
public enum StopReason
{
    /// <summary>The model reached a natural end of its turn.</summary>
    EndTurn,
    /// <summary>The response was cut off because <c>max_tokens</c> was reached.</summary>
    MaxTokens,
    /// <summary>The response stopped at a configured stop sequence.</summary>
    StopSequence,
    /// <summary>The model is requesting one or more tool calls.</summary>
    ToolUse,
    /// <summary>The model paused a long-running turn (e.g. server-side tool execution).</summary>
    PauseTurn,
    /// <summary>The model refused to produce a non-refusal response.</summary>
    Refusal,
    /// <summary>The conversation exceeded the model's context window.</summary>
    ModelContextWindowExceeded,
    /// <summary>The stop reason is absent or not recognized.</summary>
    Unknown
}

/// <summary>
/// Serializes a <see cref="StopReason"/> to (and from) its snake_case wire value
/// (for example <c>EndTurn</c> to <c>"end_turn"</c>). Unrecognized values map to
/// <see cref="StopReason.Unknown"/>.
/// </summary>
internal sealed class StopReasonConverter : JsonConverter<StopReason>
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling, an unrecognized value or a JSON
    /// null (GetString returns null) yields Unknown instead of throwing.
    /// </summary>
    public override StopReason Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) => reader.GetString() switch
        {
            "end_turn" => StopReason.EndTurn,
            "max_tokens" => StopReason.MaxTokens,
            "stop_sequence" => StopReason.StopSequence,
            "tool_use" => StopReason.ToolUse,
            "pause_turn" => StopReason.PauseTurn,
            "refusal" => StopReason.Refusal,
            "model_context_window_exceeded" => StopReason.ModelContextWindowExceeded,
            _ => StopReason.Unknown
        };

    /// <summary>
    /// Unknown writes "unknown", which Read does not list but still maps back to Unknown through
    /// the default arm, so a round trip keeps the value.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        StopReason value,
        JsonSerializerOptions options) => writer.WriteStringValue(value switch
        {
            StopReason.EndTurn => "end_turn",
            StopReason.MaxTokens => "max_tokens",
            StopReason.StopSequence => "stop_sequence",
            StopReason.ToolUse => "tool_use",
            StopReason.PauseTurn => "pause_turn",
            StopReason.Refusal => "refusal",
            StopReason.ModelContextWindowExceeded => "model_context_window_exceeded",
            _ => "unknown"
        });
}
