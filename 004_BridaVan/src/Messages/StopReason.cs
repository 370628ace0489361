using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Why the model stopped generating.
/// </summary>
[JsonConverter(typeof(StopReasonConverter))]
public enum StopReason
{
    /// <summary>The model finished its response naturally.</summary>
    EndTurn,

    /// <summary>Generation stopped because it used the request's full output size. The output is truncated.</summary>
    MaxTokens,

    /// <summary>Generation stopped because one of the request's stop sequences appeared.</summary>
    StopSequence,

    /// <summary>The model invoked one or more tools instead of answering.</summary>
    ToolUse,

    /// <summary>The server paused a long-running turn.</summary>
    PauseTurn,

    /// <summary>The model declined to answer.</summary>
    Refusal,

    /// <summary>The conversation exceeded the model's context window.</summary>
    ModelContextWindowExceeded,

    /// <summary>A reason the contract does not know.</summary>
    Unknown,
}
