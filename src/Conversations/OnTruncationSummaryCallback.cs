using BridaVan.Messages;

namespace BridaVan.Conversations;

/// <summary>
/// Receives the compacted summary message if compaction is configured and the conversation
/// exceeded the configured token threshold. Not raised when compaction is not configured.
/// </summary>
/// <param name="summary">The compacted summary message produced by the compaction step.</param>
/// <param name="cancellationToken">Optional cancellation token.</param>
public delegate ValueTask OnTruncationSummaryCallback(Message summary, CancellationToken cancellationToken = default);
