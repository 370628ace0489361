using System.Text.Json.Nodes;

using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Models;

/// <summary>
/// Input parameters for generating a single assistant turn from a model.
/// </summary>
public sealed record CreateMessageRequest
{
    /// <summary>
    /// Conversation history, in order. Required.
    /// </summary>
    public required IReadOnlyList<Message> Messages { get; init; }

    /// <summary>
    /// Full tool catalog the model may call.
    /// System prompt can be provided separately via the <see cref="System"/> property.
    /// </summary>
    public IReadOnlyList<ToolDefinition>? Tools { get; init; }

    /// <summary>
    /// Tool definitions available at the start of the conversation.
    /// </summary>
    public IReadOnlyList<ToolDefinition>? FirstTools { get; init; }

    /// <summary>
    /// Zero or more changes to the tool catalog over the course of <see cref="Messages"/>.
    /// By default there are none.
    /// </summary>
    public IReadOnlyList<ToolChange>? ToolChanges { get; init; }

    /// <summary>
    /// Maximum tokens the model may emit in this turn.
    /// </summary>
    public int? MaxTokens { get; init; }

    /// <summary>
    /// Optional system prompt.
    /// </summary>
    public SystemPrompt? System { get; init; }

    /// <summary>
    /// Thinking/reasoning configuration meta information that a model might not use, because it does not support it.
    /// </summary>
    public ThinkingConfig? Thinking { get; init; }

    /// <summary>
    /// Tool call mode of the model. See: <see cref="ToolChoice"/>.
    /// </summary>
    public ToolChoice? ToolChoice { get; init; }

    /// <summary>
    /// Sampling temperature, where supported.
    /// </summary>
    public float? Temperature { get; init; }

    /// <summary>
    /// Provider-specific request options that this library does not model explicitly.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode?>? ProviderOptions { get; init; }
}
