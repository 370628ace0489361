namespace BridaVan.Statistics;

public sealed class ConversationUsageSummary : UsageSummary
{
    /// <summary>
    /// 1-indexed position in the report's conversation list.
    /// </summary>
    public required int ConversationIndex { get; init; }

    public required string ConversationId { get; init; }

    /// <summary>
    /// Timestamp of the conversation's first Do step. Null when the
    /// conversation has no steps (e.g. cancelled before the first Do settled).
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>
    /// Timestamp when the conversation closed - either when a new one started
    /// or, for the trailing conversation, when the report was finalized.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a conversation with no steps yields an empty list, never
    /// null.
    /// </summary>
    public IReadOnlyList<StepUsageSummary> StepSummaries { get; init; } = Array.Empty<StepUsageSummary>();
}
