namespace BridaVan.Operations.Run.Services.Runs;

using BridaVan.Models;
using BridaVan.Shared.Pricing;

/// <summary>Resolves the exact metered cost of SDK usage from the canonical pricing catalog.</summary>
/// <remarks>
/// Given the provider a run actually spent on and its metered total, it resolves that model's rate
/// and computes the cost. It invents no price; a caller that needs a fallback keeps its own.
/// </remarks>
public sealed class UsageMeter
{
    /// <summary>
    /// The consumer label a run wears when it was charged to a Dreaming session rather than a Forge analysis.
    /// </summary>
    public const string DreamingConsumer = "dreaming";

    private readonly ModelPricingResolver _pricing;

    /// <summary>
    /// Creates a meter over the canonical pricing resolver.
    /// </summary>
    public UsageMeter(ModelPricingResolver pricing)
    {
        _pricing = pricing;
    }

    /// <summary>
    /// Exact metered cost in USD of <paramref name="provider"/>'s accumulated SDK usage, or
    /// <c>null</c> when the provider carries no metered total or its model has no price in the
    /// canonical catalog — the caller decides its own fallback.
    /// </summary>
    public async Task<decimal?> PriceAsync(IVlmProvider provider)
    {
        // Only the usage-tracking wrapper carries a metered total; any other provider gets null,
        // never a guessed price.
        if (provider is not Engine.Dreaming.UsageTrackingVlmProvider tracked)
        {
            return null;
        }

        // A model missing from the catalog also yields null, leaving the fallback to the caller.
        var rateOrNull = await _pricing.ResolveAsync(tracked.ModelId).ConfigureAwait(false);
        if (rateOrNull is not { } rate)
        {
            return null;
        }

        var usage = tracked.Total;
        // All four token kinds are passed because cache writes and cache reads are priced
        // separately from plain input.
        return rate.Cost(usage.InputTokens, usage.OutputTokens, usage.CacheCreationInputTokens, usage.CacheReadInputTokens);
    }
}
