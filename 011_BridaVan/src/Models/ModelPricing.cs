namespace BridaVan.Models;

/// <summary>
/// Per-million-token list prices for cost estimation. All prices are in millions of tokens (e.g., 2.00 = $2/million tokens).
/// </summary>
public sealed record ModelPricing(
    double InputCostPerMillionTokens,
    double OutputCostPerMillionTokens,
    double CacheWriteCostPerMillionTokens,
    double CacheReadCostPerMillionTokens,
    string Currency = "USD")
{
    /// <summary>
    /// Creates pricing from the four list rates (per 1M tokens, USD).
    /// Returns <c>null</c> if any rate is missing.
    /// </summary>
    public static ModelPricing? FromRates(
        double? inputCostPerMillionTokens,
        double? outputCostPerMillionTokens,
        double? cacheWriteCostPerMillionTokens,
        double? cacheReadCostPerMillionTokens)
    {
        // All four rates are required, so a partial set yields null rather than a record with one
        // rate unset. Each `is not { }` check also unwraps the nullable into a plain double used
        // below.
        if (inputCostPerMillionTokens is not { } inputRate)
            return null;
        if (outputCostPerMillionTokens is not { } outputRate)
            return null;
        if (cacheWriteCostPerMillionTokens is not { } cacheWriteRate)
            return null;
        if (cacheReadCostPerMillionTokens is not { } cacheReadRate)
            return null;

        // Currency is not passed, so it keeps its default of "USD".
        return new ModelPricing(
            inputRate,
            outputRate,
            cacheWriteRate,
            cacheReadRate);
    }
}
