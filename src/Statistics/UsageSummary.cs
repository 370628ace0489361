using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Statistics;

/// <summary>
/// Token usage and cost accumulated for one step and one conversation.
/// </summary>
/// <remarks>
/// A null field means "unknown", not "zero".
/// </remarks>
public class UsageSummary
{
    /// <summary>
    /// Prices are quoted per million tokens; dividing count × price by this turns it into a cost.
    /// </summary>
    private const double TokensPerMillion = 1_000_000;

    /// <summary>
    /// Gets or sets the number of input tokens consumed.
    /// </summary>
    public long? InputTokens { get; set; }

    /// <summary>
    /// Gets or sets the number of output tokens produced.
    /// </summary>
    public long? OutputTokens { get; set; }

    /// <summary>
    /// Gets or sets the number of input tokens spent writing the prompt cache.
    /// </summary>
    public long? CacheCreationInputTokens { get; set; }

    /// <summary>
    /// Gets or sets the number of input tokens served from the prompt cache.
    /// </summary>
    public long? CacheReadInputTokens { get; set; }

    /// <summary>
    /// Gets or sets the cost of the input tokens.
    /// </summary>
    public double? InputTokenCost { get; set; }

    /// <summary>
    /// Gets or sets the cost of the output tokens.
    /// </summary>
    public double? OutputTokenCost { get; set; }

    /// <summary>
    /// Gets or sets the cost of writing the prompt cache.
    /// </summary>
    public double? CacheWriteTokenCost { get; set; }

    /// <summary>
    /// Gets or sets the cost of reading the prompt cache.
    /// </summary>
    public double? CacheReadTokenCost { get; set; }

    /// <summary>
    /// Gets or sets the total cost in the reported currency.
    /// </summary>
    public double? TotalCost { get; set; }

    /// <summary>
    /// Gets or sets the ISO 4217 currency code the costs are denominated in.
    /// </summary>
    public string? Currency { get; set; }

    /// <summary>
    /// Gets or sets the price per million input tokens.
    /// </summary>
    public double? InputCostPerMillionTokens { get; set; }

    /// <summary>
    /// Gets or sets the price per million output tokens.
    /// </summary>
    public double? OutputCostPerMillionTokens { get; set; }

    /// <summary>
    /// Gets or sets the price per million prompt cache write tokens.
    /// </summary>
    public double? CacheWriteCostPerMillionTokens { get; set; }

    /// <summary>
    /// Gets or sets the price per million prompt cache read tokens.
    /// </summary>
    public double? CacheReadCostPerMillionTokens { get; set; }

    /// <summary>
    /// Gets or sets the per-conversation usage summaries an accumulated summary covers.
    /// </summary>
    public IReadOnlyList<ConversationUsageSummary>? PerConversationSummaries { get; set; }

    /// <summary>
    /// Creates a summary seeded with token-pricing information from a provider.
    /// </summary>
    /// <param name="pricing">Optional provider pricing.</param>
    public static UsageSummary Create(ModelPricing? pricing) =>
        new()
        {
            InputCostPerMillionTokens = pricing?.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = pricing?.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = pricing?.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = pricing?.CacheReadCostPerMillionTokens,
        };

    /// <summary>
    /// Creates a zero-valued summary that copies the pricing of <paramref name="other"/>.
    /// </summary>
    /// <param name="other">The summary whose pricing is copied.</param>
    public static UsageSummary CreateFrom(UsageSummary other) =>
        new()
        {
            InputCostPerMillionTokens = other.InputCostPerMillionTokens,
            OutputCostPerMillionTokens = other.OutputCostPerMillionTokens,
            CacheWriteCostPerMillionTokens = other.CacheWriteCostPerMillionTokens,
            CacheReadCostPerMillionTokens = other.CacheReadCostPerMillionTokens,
        };

    /// <summary>
    /// Adds the token totals of <paramref name="usage"/> into this summary.
    /// </summary>
    /// <param name="usage">The usage to accumulate.</param>
    public void AddUsage(Usage usage)
    {
        // A null running total counts as zero, so the first added usage turns an unknown total
        // into a known one.
        InputTokens = (InputTokens ?? 0) + usage.InputTokens;
        OutputTokens = (OutputTokens ?? 0) + usage.OutputTokens;
        CacheCreationInputTokens = (CacheCreationInputTokens ?? 0) + usage.CacheCreationInputTokens;
        CacheReadInputTokens = (CacheReadInputTokens ?? 0) + usage.CacheReadInputTokens;
    }

    /// <summary>
    /// Adds the token totals of <paramref name="other"/> into this summary.
    /// </summary>
    /// <param name="other">The summary to accumulate.</param>
    public void AddUsage(UsageSummary other)
    {
        // Both sides treat null as zero: adding a summary with unknown counts adds nothing but
        // still makes these counts known, as zero. Only token counts are merged, never pricing.
        InputTokens = (InputTokens ?? 0) + (other.InputTokens ?? 0);
        OutputTokens = (OutputTokens ?? 0) + (other.OutputTokens ?? 0);
        CacheCreationInputTokens = (CacheCreationInputTokens ?? 0) + (other.CacheCreationInputTokens ?? 0);
        CacheReadInputTokens = (CacheReadInputTokens ?? 0) + (other.CacheReadInputTokens ?? 0);
    }

    /// <summary>
    /// Computes the cost figures from the token totals and the configured pricing.
    /// </summary>
    public UsageSummary Generate()
    {
        // Without every price known, no cost is reported at all.
        if (InputCostPerMillionTokens is not { } inputPrice
            || OutputCostPerMillionTokens is not { } outputPrice
            || CacheWriteCostPerMillionTokens is not { } writePrice
            || CacheReadCostPerMillionTokens is not { } readPrice)
        {
            // All or nothing. A missing price also clears costs that an earlier Generate computed,
            // so no stale cost survives. Generate changes this summary in place and returns it.
            InputTokenCost = OutputTokenCost = CacheWriteTokenCost = CacheReadTokenCost = TotalCost = null;
            Currency = null;
            return this;
        }

        // An unknown count is priced as zero. For example, 250_000 input tokens at 3.0 per million
        // give 250_000 × 3.0 / 1_000_000 = 0.75.
        InputTokenCost = (InputTokens ?? 0) * inputPrice / TokensPerMillion;
        OutputTokenCost = (OutputTokens ?? 0) * outputPrice / TokensPerMillion;
        CacheWriteTokenCost = (CacheCreationInputTokens ?? 0) * writePrice / TokensPerMillion;
        CacheReadTokenCost = (CacheReadInputTokens ?? 0) * readPrice / TokensPerMillion;

        // All four parts are set just above, so the total is never null on this path. Example:
        // 0.75 + 0.30 + 0.00 + 0.05 = 1.10.
        TotalCost = InputTokenCost + OutputTokenCost + CacheWriteTokenCost + CacheReadTokenCost;
        // The currency is always USD, whatever the pricing source, so prices are read as USD per
        // million tokens.
        Currency = "USD";
        return this;
    }

    /// <summary>
    /// The token counts of this usage as span attributes, keyed by token kind. Unknown counts
    /// are reported as zero.
    /// </summary>
    public IReadOnlyDictionary<string, long> TokenAttributes() =>
        new Dictionary<string, long>
        {
            ["input_tokens"] = InputTokens ?? 0,
            ["output_tokens"] = OutputTokens ?? 0,
            ["cache_creation_input_tokens"] = CacheCreationInputTokens ?? 0,
            ["cache_read_input_tokens"] = CacheReadInputTokens ?? 0,
        };
}

/// <summary>
/// Usage summary of a single conversation step.
/// </summary>
public sealed class StepUsageSummary : UsageSummary
{
    /// <summary>
    /// Gets the index of the step within its conversation.
    /// </summary>
    public required int StepIndex { get; init; }
}

/// <summary>
/// Usage summary of one conversation, including its individual steps.
/// </summary>
public sealed class ConversationUsageSummary : UsageSummary
{
    /// <summary>
    /// Gets the per-step usage summaries of the conversation.
    /// </summary>
    public IReadOnlyList<StepUsageSummary> StepSummaries { get; init; } = [];

    /// <summary>
    /// Gets the one-based index of the conversation within the run.
    /// </summary>
    public required int ConversationIndex { get; init; }

    /// <summary>
    /// Gets the conversation's identifier.
    /// </summary>
    public required string ConversationId { get; init; }

    /// <summary>
    /// Gets when the conversation started, or <see langword="null"/> when unknown.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>
    /// Gets when the conversation ended, or <see langword="null"/> when unknown.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }
}
