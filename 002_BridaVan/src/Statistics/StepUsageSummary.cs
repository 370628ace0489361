namespace BridaVan.Statistics;

/// <summary>
/// Per-step usage entry. ConversationUsageSummary.StepSummaries holds these for one conversation.
/// </summary>
public sealed class StepUsageSummary : UsageSummary
{
    /// <summary>
    /// 1-indexed position of this step in the report. Mixed Do + Query steps
    /// share the counter so a query that contributed 30 tokens between two Do
    /// steps slots into the timeline at its real position.
    /// </summary>
    public required int StepIndex { get; init; }
}
