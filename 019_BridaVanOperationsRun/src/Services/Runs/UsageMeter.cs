namespace BridaVan.Operations.Run.Services.Runs;

using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Shared.Pricing;

/// <summary>
/// Turns a dreaming task's recording wrapper into a dollar figure: the model's published
/// token rates (from the shared catalog) applied to the tokens the task actually used.
/// No number when the wrapper recorded no model or the model isn't in the catalog.
/// </summary>
public sealed class UsageMeter(ModelPricingResolver pricing)
{
    public const string DreamingConsumer = "dreaming";

    /// <summary>
    /// Dollar cost of whatever the wrapper recorded.
    /// </summary>
    public async Task<decimal?> PriceAsync(IVlmProvider provider)
    {
        // Only the tracking wrapper records usage. Any other provider gives no price.
        if (provider is not UsageTrackingVlmProvider tracked)
        {
            return null;
        }
        var rate = await pricing.ResolveAsync(tracked.ModelId).ConfigureAwait(false);
        if (rate is null)
        {
            return null;
        }
        var usage = tracked.Total;
        // All four token counts are passed, so cache writes and cache reads are priced by the
        // catalog rate.
        return rate.Value.Cost(usage.InputTokens, usage.OutputTokens,
            usage.CacheCreationInputTokens, usage.CacheReadInputTokens);
    }
}
