using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Models;
using System.Diagnostics;

namespace BridaVan.Statistics;

/// <summary>
/// Accumulates per-step and per-conversation token usage, generates cost summaries, and publishes
/// the token counts as tags on the surrounding <see cref="Activity"/>.
/// </summary>
internal sealed class ConversationStatistics
{
    /// <summary>
    /// Run-wide totals. End returns this very instance, so a summary it handed out earlier keeps
    /// changing as later conversations add usage.
    /// </summary>
    private readonly UsageSummary _summary;
    private readonly List<ConversationUsageSummary> _perConversationSummaries = [];

    private UsageSummary _perConversationUsage;
    private List<StepUsageSummary> _perStepSummaries = [];
    private int _conversationIndex;
    private DateTimeOffset? _conversationStartedAt;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConversationStatistics"/> class.
    /// </summary>
    /// <param name="pricing">Optional pricing applied to token totals; <see langword="null"/> leaves cost unset.</param>
    public ConversationStatistics(ModelPricing? pricing = null)
    {
        _summary = UsageSummary.Create(pricing);
        _perConversationUsage = UsageSummary.Create(pricing);
    }

    /// <summary>The usage accumulated across every conversation.</summary>
    public UsageSummary AccumulatedUsage => _summary;

    /// <summary>Resets the per-conversation accumulators ahead of a new conversation.</summary>
    public void Begin()
    {
        // Copies the pricing but not the counts, so each conversation's totals start unknown.
        // Before the first Begin, the index is 0 and the start time is null.
        _perConversationUsage = UsageSummary.CreateFrom(_summary);
        _perStepSummaries = [];
        _conversationIndex++;
        _conversationStartedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Accumulates the usage reported with a conversation step.</summary>
    /// <param name="stepIndex">The step that produced <paramref name="result"/>.</param>
    /// <param name="result">The reported usage.</param>
    public void AddStep(int stepIndex, StepResult result)
    {
        // Only the first message that carries usage counts. A step with none is not recorded at
        // all, so the step indexes in a summary can have gaps.
        var usage = result.MessagesToAdd.Select(message => message.Usage).FirstOrDefault(u => u is not null);
        if (usage is null)
            return;

        var stepSummary = new StepUsageSummary
        {
            StepIndex = stepIndex,
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens,
            CacheCreationInputTokens = usage.CacheCreationInputTokens,
            CacheReadInputTokens = usage.CacheReadInputTokens,
            InputCostPerMillionTokens = _summary.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = _summary.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = _summary.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = _summary.CacheReadCostPerMillionTokens
        };

        _perStepSummaries.Add(stepSummary);
        _perConversationUsage.AddUsage(stepSummary);
        _summary.AddUsage(stepSummary);

        // SetTag replaces a tag of the same name, so an activity spanning several steps ends up
        // with the last step's counts, not their sum.
        var activity = Activity.Current;
        if (activity is not null)
        {
            foreach (var (name, value) in stepSummary.TokenAttributes())
                activity.SetTag(name, value);
        }
    }

    /// <summary>
    /// Accumulates the usage of the safety-net summarization into both the current
    /// conversation's usage and the accumulated usage.
    /// </summary>
    public void AddSummarization(Usage usage)
    {
        // No step summary is made for a summarization, so a conversation's totals can exceed the
        // sum of its steps.
        _perConversationUsage.AddUsage(usage);
        _summary.AddUsage(usage);
    }

    /// <summary>Finalizes the per-conversation summary and returns the accumulated totals.</summary>
    /// <param name="conversationId">Identifier recorded on the per-conversation summary.</param>
    public UsageSummary End(string conversationId)
    {
        // Step costs are computed only here, from the pricing copied into each step when it was
        // recorded.
        foreach (var stepSummary in _perStepSummaries)
            stepSummary.Generate();

        var conversationSummary = new ConversationUsageSummary
        {
            ConversationIndex = _conversationIndex,
            ConversationId = conversationId,
            StepSummaries = [.. _perStepSummaries],
            StartedAt = _conversationStartedAt,
            EndedAt = DateTimeOffset.UtcNow,
            InputTokens = _perConversationUsage.InputTokens,
            OutputTokens = _perConversationUsage.OutputTokens,
            CacheCreationInputTokens = _perConversationUsage.CacheCreationInputTokens,
            CacheReadInputTokens = _perConversationUsage.CacheReadInputTokens,
            InputCostPerMillionTokens = _perConversationUsage.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = _perConversationUsage.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = _perConversationUsage.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = _perConversationUsage.CacheReadCostPerMillionTokens
        };

        conversationSummary.Generate();

        _perConversationSummaries.Add(conversationSummary);
        // A fresh copy on each End, so a list taken from an earlier result is not altered later.
        _summary.PerConversationSummaries = [.. _perConversationSummaries];
        return _summary.Generate();
    }
}
