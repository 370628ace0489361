using System.Text.Json.Nodes;

using BridaVan.Caching;
using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan;

/// <summary>
/// Configuration for a single <c>act</c> run.
/// </summary>
public sealed record ActOptions
{
    /// <summary>Upper bound on tokens the model may produce per step.</summary>
    public int MaxTokens { get; init; } = 8192;

    /// <summary>
    /// Optional override of the platform-appropriate baseline system prompt. Defaults to
    /// <see cref="ActSystemPrompt.Default"/>, which auto-selects between
    /// <see cref="ActSystemPrompt.Computer"/>, <see cref="ActSystemPrompt.Web"/>, and
    /// <see cref="ActSystemPrompt.Android"/> by sniffing the workspace tool list. Pass an explicit
    /// <see cref="ActSystemPrompt"/> (or <see cref="string"/> via implicit conversion) to pin a specific platform variant.
    /// </summary>
    public ActSystemPrompt? System { get; init; }

    /// <summary>Adaptive thinking configuration. <c>null</c> disables thinking.</summary>
    public ThinkingConfig? Thinking { get; init; }

    /// <summary>
    /// Tool-choice directive — <see cref="ToolChoice"/> forces the model to call the named tool and
    /// stop. Combine with a structured result tool to coerce a strict schema.
    /// </summary>
    public ToolChoice? ToolChoice { get; init; }

    /// <summary><c>0.0</c>–<c>1.0</c>. Anthropic rejects values above 1.0; <c>null</c> uses the server default.</summary>
    public float? Temperature { get; init; }

    /// <summary>When set, the loop returns <see cref="ActStopReason.TurnLimitReached"/> after this many forward-model calls.</summary>
    public int? MaxSteps { get; init; }

    /// <summary>
    /// Tools exposed to the model during the run.
    /// </summary>
    public IReadOnlyList<Tool>? Tools { get; init; }

    /// <summary>Tool-result cache configuration. Defaults cache <c>checkpoint</c> with no scope key.</summary>
    public CachingOptions? Caching { get; init; }

    /// <summary>
    /// Named secrets to make available to Python sandbox executions and shell tools. Each secret is injected
    /// as an environment variable using the secret's <see cref="Secret.Name"/>. For Python execution, it's
    /// also automatically made available as a <c>secrets</c> dictionary object. Values are never included
    /// in messages or caching keys. Empty by default.
    /// </summary>
    public IReadOnlyList<Secret>? Secrets { get; init; }

    /// <summary>
    /// Provider-specific escape hatches forwarded verbatim into the upstream request body. Keyed by
    /// provider name (<c>"anthropic"</c> or <c>"google"</c>).
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode>? ProviderOptions { get; init; }

    /// <summary>
    /// Invoked once per <see cref="BetaMessageParam"/> appended to the conversation: the seed prompt,
    /// every assistant turn returned by the model, and every user-turn aggregate of tool results.
    /// </summary>
    public OnMessageCallback? OnMessage { get; init; }

    /// <summary>
    /// Invoked once per <see cref="TruncationSummary"/> produced by the truncator. Useful for
    /// drawing a UI line between the original prompt and its compressed replacement, or auditing
    /// how aggressively the conversation is being cut.
    /// </summary>
    public OnTruncationSummaryCallback? OnTruncationSummary { get; init; }
}
