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

    private static readonly Dictionary<string, ModelPricing> DefaultPricing = new()
    {
        ["claude-haiku-4-5-20251001"] = new(1.0, 5.0, 1.25, 0.1),
        ["claude-sonnet-4-5-20250929"] = new(3.0, 15.0, 3.75, 0.3),
        ["claude-opus-4-5-20251101"] = new(5.0, 25.0, 6.25, 0.5),
        ["claude-sonnet-4-6"] = new(3.0, 15.0, 3.75, 0.3),
        ["claude-opus-4-6"] = new(5.0, 25.0, 6.25, 0.5),
        ["gpt-5.4"] = new(2.50, 15.00, 2.50, 0.25),
        ["gpt-5.4-mini"] = new(0.75, 4.50, 0.75, 0.0075),
        ["gpt-5.4-nano"] = new(0.20, 1.25, 0.20, 0.02),
        ["gemini-2.5-flash"] = new(0.30, 2.50, 0.30, 0.075),
        ["gemini-2.5-flash-lite"] = new(0.10, 0.40, 0.10, 0.025),
        ["gemini-2.5-pro"] = new(1.25, 10.00, 1.25, 0.3125),
        ["gemini-3-pro-preview"] = new(2.00, 12.00, 2.00, 0.50)
    };

    /// <summary>
    /// Explicit prices are used only when all four are given. If any is null, the table is used
    /// instead, and an unknown id returns null. Example: one million input tokens on
    /// claude-sonnet-4-6 costs 3.0 USD.
    /// </summary>
    public static ModelPricing? ForModel(
        string modelId,
        double? inputCostPerMillionTokens = null,
        double? outputCostPerMillionTokens = null,
        double? cacheWriteCostPerMillionTokens = null,
        double? cacheReadCostPerMillionTokens = null)
    {
        if (inputCostPerMillionTokens is { } input &&
            outputCostPerMillionTokens is { } output &&
            cacheWriteCostPerMillionTokens is { } cacheWrite &&
            cacheReadCostPerMillionTokens is { } cacheRead)
        {
            return new ModelPricing(input, output, cacheWrite, cacheRead);
        }

        return DefaultPricing.GetValueOrDefault(modelId);
    }
}
