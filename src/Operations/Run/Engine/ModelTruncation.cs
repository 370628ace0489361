using BridaVan.AppData.Models;
using BridaVan.Conversations.Truncation;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The mapping from a stored <see cref="TruncationSpec"/> to the concrete <see cref="ITruncationStrategy"/>.
/// </summary>
public static class ModelTruncation
{
    /// <summary>
    /// A null spec yields no strategy, which leaves the agent's own default in place. Only the
    /// input-token limit and threshold come from the spec; the recent-thought count of 10 and the
    /// 100,000 recent-token budget are fixed here.
    /// </summary>
    public static ITruncationStrategy? Of(TruncationSpec? spec)
        => spec is not null
            ? new SummarizingTruncationStrategy(nMessagesToKeep: 10, maxMessages: 100_000, maxInputTokens: spec.MaxInputTokens, truncationThreshold: spec.Threshold)
            : null;
}
