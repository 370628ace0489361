using System.Text.Json.Nodes;
using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Models;

/// <summary>
/// Only Messages is required; the other members stay null when unset.
/// </summary>
public sealed record CreateMessageRequest
{
    public required IReadOnlyList<Message> Messages { get; init; }

    public IReadOnlyList<ToolDefinition>? Tools { get; init; }

    public int? MaxTokens { get; init; }

    public SystemPrompt? System { get; init; }

    public ThinkingConfig? Thinking { get; init; }

    public ToolChoice? ToolChoice { get; init; }

    public float? Temperature { get; init; }

    /// <summary>
    /// Extra options keyed by name, with raw JSON values.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode>? ProviderOptions { get; init; }
}
