using System.Diagnostics;
using BridaVan.Conversations;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Reporting;

namespace BridaVan.Statistics;

/// <summary>
/// <see cref="IConversationCallback"/> that accumulates per-step token <see cref="UsageSummary"/> instances,
/// records step <see cref="Usage"/> on the current Activity, and pushes a parsed summary to
/// the configured reporter at the end of every conversation.
/// </summary>
/// <remarks>
/// Token data arrives via
/// <see cref="OnStepEndAsync"/> (which scans messages for usage) and
/// <see cref="OnTruncationSummarizeAsync"/>.
/// </remarks>
public sealed class ConversationStatisticsCallback : IConversationCallback
{
    private readonly IReporter _reporter;
    private readonly UsageSummary _summary;

    private UsageSummary _perConversationUsage;
    private int _conversationIndex;
    /// <summary>
    /// Replaced at every conversation start rather than cleared, because the previous list's items
    /// are already referenced from the published conversation summary.
    /// </summary>
    private List<StepUsageSummary> _perStepSummaries = new();
    /// <summary>
    /// Never cleared, so every report carries all conversations seen so far by this instance.
    /// </summary>
    private readonly List<ConversationUsageSummary> _perConversationSummaries = [];
    private DateTimeOffset? _conversationStartedAt;

    /// <summary>Initializes a new instance of the <see cref="ConversationStatisticsCallback"/>.</summary>
    /// <param name="reporter">Reporter that receives the parsed summary; a null-sink reporter is used when null.</param>
    /// <param name="pricing">Per-million-token pricing of the model, used to estimate the cost; no cost estimate is computed when null.</param>
    public ConversationStatisticsCallback(IReporter? reporter = null, ModelPricing? pricing = null)
    {
        _reporter = reporter ?? NullReporter.Instance;
        _summary = UsageSummary.Create(pricing);
        _perConversationUsage = UsageSummary.Create(pricing);
    }

    /// <summary>The combined token totals accumulated across every conversation seen.</summary>
    public UsageSummary AccumulatedUsage => _summary;

    /// <inheritdoc />
    public ValueTask OnConversationStartAsync(Conversation conversation, CancellationToken cancellationToken = default)
    {
        // Starts each conversation from zero tokens but keeps the run's pricing, so
        // per-conversation costs use the same prices as the total.
        _perConversationUsage = UsageSummary.CreateFrom(_summary);
        _perStepSummaries = new();
        _conversationIndex++;
        _conversationStartedAt = DateTimeOffset.UtcNow;
        return default;
    }

    /// <inheritdoc />
    public ValueTask OnStepEndAsync(Conversation conversation,
                                    int stepIndex,
                                    StepResult result,
                                    CancellationToken cancellationToken = default)
    {
        // Only the first message with usage is counted; usage on later messages of the same step
        // is ignored.
        Usage? usage = result.MessagesToAdd.Select(message => message.Usage)
                                           .FirstOrDefault(u => u is not null);
        // Steps without usage data are left out of the step list entirely, so step indexes in a
        // summary may have gaps.
        if (usage is null) {
            return default;
        }
        StepUsageSummary stepUsageSummary = new()
        {
            StepIndex = stepIndex,
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens,
            CacheCreationInputTokens = usage.CacheCreationInputTokens,
            CacheReadInputTokens = usage.CacheReadInputTokens,
            InputCostPerMillionTokens = _summary.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = _summary.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = _summary.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = _summary.CacheReadCostPerMillionTokens,
        };
        _perStepSummaries.Add(stepUsageSummary);
        _perConversationUsage.AddUsage(stepUsageSummary);
        // The same step is added to both scopes, so the run total always equals the sum of all
        // conversation totals.
        _summary.AddUsage(stepUsageSummary);
        Activity? activity = Activity.Current;
        if (activity is not null)
        {
            // Tags go on whatever Activity is current when the callback runs, which only belongs
            // to this step if the caller started one for it.
            foreach (var (key, value) in stepUsageSummary.TokenAttributes())
            {
                activity.SetTag(key, value);
            }
        }
        return default;
    }

    /// <inheritdoc />
    public ValueTask OnTruncationSummarizeAsync(Usage usage,
                                                CancellationToken cancellationToken = default)
    {
        // Tokens used to summarize truncated history count toward the totals but have no step
        // entry, so step sums can be below the conversation total.
        _perConversationUsage.AddUsage(usage);
        _summary.AddUsage(usage);
        return default;
    }

    /// <inheritdoc />
    public ValueTask OnConversationEndAsync(Conversation conversation,
                                            CancellationToken cancellationToken = default)
    {
        // Costs of steps are computed only here, once per conversation, using the prices captured
        // when each step ended.
        foreach (var stepUsageSummary in _perStepSummaries)
        {
            stepUsageSummary.Generate();
        }
        ConversationUsageSummary conversationUsageSummary = new()
        {
            ConversationIndex = _conversationIndex,
            ConversationId = conversation.ConversationId,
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
            CacheReadCostPerMillionTokens = _perConversationUsage.CacheReadCostPerMillionTokens,
        };
        conversationUsageSummary.Generate();
        _perConversationSummaries.Add(conversationUsageSummary);
        // The whole-run summary is reported again after every conversation, each time with all
        // conversation summaries so far and freshly recomputed costs.
        _summary.PerConversationSummaries = [.. _perConversationSummaries];
        _reporter.AddUsageSummary(_summary.Generate());
        return default;
    }
}

/// <summary>
/// Accumulates token totals for a usage scope (whole run, conversation, or step) and can estimate their cost.
/// </summary>
public class UsageSummary
{
    /// <summary>The total input (prompt) tokens of the scope.</summary>
    public long? InputTokens { get; set; }
    /// <summary>The total output (generated) tokens of the scope.</summary>
    public long? OutputTokens { get; set; }
    /// <summary>The total tokens written to the prompt cache.</summary>
    public long? CacheCreationInputTokens { get; set; }
    /// <summary>The total tokens read from the prompt cache.</summary>
    public long? CacheReadInputTokens { get; set; }

    /// <summary>The estimated cost of the input tokens, in <see cref="Currency"/>.</summary>
    public double? InputTokenCost { get; set; }
    /// <summary>The estimated cost of the output tokens, in <see cref="Currency"/>.</summary>
    public double? OutputTokenCost { get; set; }
    /// <summary>The estimated cost of the tokens written to the prompt cache, in <see cref="Currency"/>.</summary>
    public double? CacheWriteTokenCost { get; set; }
    /// <summary>The estimated cost of the tokens read from the prompt cache, in <see cref="Currency"/>.</summary>
    public double? CacheReadTokenCost { get; set; }
    /// <summary>The estimated total cost of the scope, in <see cref="Currency"/>.</summary>
    public double? TotalCost { get; set; }
    /// <summary>The currency of the cost estimates.</summary>
    public string? Currency { get; set; }
    /// <summary>The input cost per one million tokens, used to cost the input tokens.</summary>
    public double? InputCostPerMillionTokens { get; set; }
    /// <summary>The output cost per one million tokens, used to cost the output tokens.</summary>
    public double? OutputCostPerMillionTokens { get; set; }
    /// <summary>The prompt-cache write cost per one million tokens, used to cost cache-write tokens.</summary>
    public double? CacheWriteCostPerMillionTokens { get; set; }
    /// <summary>The prompt-cache read cost per one million tokens, used to cost cache-read tokens.</summary>
    public double? CacheReadCostPerMillionTokens { get; set; }
    /// <summary>The per-conversation summaries aggregated into this scope. Only set on the accumulated (whole-run) summary.</summary>
    public IReadOnlyList<ConversationUsageSummary>? PerConversationSummaries { get; set; }

    /// <summary>Creates an empty summary that uses the per-million-token prices of <paramref name="pricing"/>.</summary>
    /// <param name="pricing">The model pricing; no pricing is applied when null.</param>
    /// <returns>An instance with zero token totals and the resolved pricing.</returns>
    public static UsageSummary Create(ModelPricing? pricing)
    {
        return new UsageSummary
        {
            InputCostPerMillionTokens = pricing?.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = pricing?.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = pricing?.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = pricing?.CacheReadCostPerMillionTokens,
        };
    }

    /// <summary>Creates a token-total-free summary that inherits the per-million-token prices of <paramref name="other"/>.</summary>
    /// <param name="other">The summary whose pricing is copied.</param>
    /// <returns>An instance with zero token totals and the pricing of <paramref name="other"/>.</returns>
    public static UsageSummary CreateFrom(UsageSummary other)
    {
        return new UsageSummary
        {
            InputCostPerMillionTokens = other.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = other.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = other.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = other.CacheReadCostPerMillionTokens,
        };
    }

    /// <summary>Adds the token counts of <paramref name="usage"/> to the token totals.</summary>
    /// <param name="usage">The usage to add.</param>
    public void AddUsage(Usage usage)
    {
        // The incoming Usage counts are added as they are; only this summary's unset totals start
        // from zero.
        InputTokens = (InputTokens ?? 0) + usage.InputTokens;
        OutputTokens = (OutputTokens ?? 0) + usage.OutputTokens;
        CacheCreationInputTokens = (CacheCreationInputTokens ?? 0) + usage.CacheCreationInputTokens;
        CacheReadInputTokens = (CacheReadInputTokens ?? 0) + usage.CacheReadInputTokens;
    }

    /// <summary>Adds the token counts of <paramref name="other"/> to the token totals.</summary>
    /// <param name="other">The summary to add.</param>
    public void AddUsage(UsageSummary other)
    {
        // Unset totals on either side count as zero, so adding an empty summary leaves the totals
        // set to zero instead of null.
        InputTokens = (InputTokens ?? 0) + (other.InputTokens ?? 0);
        OutputTokens = (OutputTokens ?? 0) + (other.OutputTokens ?? 0);
        CacheCreationInputTokens = (CacheCreationInputTokens ?? 0) + (other.CacheCreationInputTokens ?? 0);
        CacheReadInputTokens = (CacheReadInputTokens ?? 0) + (other.CacheReadInputTokens ?? 0);
    }

    /// <summary>
    /// Computes the per-category and total cost estimates from the token totals and the per-million-token prices.
    /// No cost estimate is computed when any pricing is missing.
    /// </summary>
    /// <returns>This instance.</returns>
    public UsageSummary Generate()
    {
        // All four prices must be present; with even one missing, every cost and the currency are
        // cleared together so a partial total is never reported.
        if (InputCostPerMillionTokens is not double inputPrice ||
            OutputCostPerMillionTokens is not double outputPrice ||
            CacheWriteCostPerMillionTokens is not double cacheWritePrice ||
            CacheReadCostPerMillionTokens is not double cacheReadPrice) {
            InputTokenCost = null;
            OutputTokenCost = null;
            CacheWriteTokenCost = null;
            CacheReadTokenCost = null;
            TotalCost = null;
            Currency = null;
            return this;
        }
        // Example: 250,000 input tokens at 3.0 per million cost 250,000 × 3.0 / 1,000,000 = 0.75.
        InputTokenCost = (InputTokens ?? 0) * inputPrice / 1_000_000.0;
        OutputTokenCost = (OutputTokens ?? 0) * outputPrice / 1_000_000.0;
        CacheWriteTokenCost = (CacheCreationInputTokens ?? 0) * cacheWritePrice / 1_000_000.0;
        CacheReadTokenCost = (CacheReadInputTokens ?? 0) * cacheReadPrice / 1_000_000.0;
        TotalCost = InputTokenCost + OutputTokenCost + CacheWriteTokenCost + CacheReadTokenCost;
        // The currency is fixed and not taken from the pricing, so prices are assumed to be in
        // USD.
        Currency = "USD";
        return this;
    }

    /// <summary>Returns the token totals as telemetry attributes keyed by their metric names; unset totals count as zero.</summary>
    /// <returns>The attribute name to value mapping for the token totals.</returns>
    public IReadOnlyDictionary<string, long> TokenAttributes()
    {
        // The keys are used as Activity tag names in OnStepEndAsync, so renaming them changes the
        // exported span attributes.
        return new Dictionary<string, long>
        {
            ["input_tokens"] = InputTokens ?? 0,
            ["output_tokens"] = OutputTokens ?? 0,
            ["cache_creation_input_tokens"] = CacheCreationInputTokens ?? 0,
            ["cache_read_input_tokens"] = CacheReadInputTokens ?? 0,
        };
    }
}
