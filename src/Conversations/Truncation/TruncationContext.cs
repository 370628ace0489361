using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// Dependencies for <see cref="Conversation"/> token counting and truncation
/// strategies: the model provider, the options, the tools and the optional
/// secret vault.
/// </summary>
public sealed record TruncationContext(
    IVlmProvider VlmProvider,
    ActOptions Options,
    ToolCollection Tools,
    SecretVault? SecretVault = null)
{
    /// <summary>Lifecycle hooks published by the agent; empty for directly
    /// constructed conversations.</summary>
    public IReadOnlyList<IAgentHooks> Hooks { get; init; } = Array.Empty<IAgentHooks>();

    /// <summary>Token accounting sink for summary-writing calls made by a
    /// truncation strategy, which has no access to the conversation's own
    /// accounting.</summary>
    internal Action<Usage>? OnSummarizationUsage { get; init; }
}
