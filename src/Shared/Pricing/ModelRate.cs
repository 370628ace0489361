namespace BridaVan.Shared.Pricing;

/// <summary>
/// A model's published rates: input / output / cache-write / cache-read,
/// in USD per 1,000,000 tokens.
/// </summary>
public readonly record struct ModelRate(
    decimal InputPerMTok, decimal OutputPerMTok, decimal CacheWritePerMTok, decimal CacheReadPerMTok)
{
    /// <summary>
    /// Example: 2,000 input tokens at 2 and 500 output at 10 give (4,000 + 5,000) / 1,000,000 =
    /// 0.009 USD.
    /// </summary>
    private const decimal TokensPerMillion = 1_000_000m;

    /// <summary>
    /// USD cost of one request's tokens at these rates.
    /// </summary>
    public decimal Cost(long inputTokens, long outputTokens, long cacheWriteTokens, long cacheReadTokens) =>
        ((inputTokens * InputPerMTok) + (outputTokens * OutputPerMTok) +
         (cacheWriteTokens * CacheWritePerMTok) + (cacheReadTokens * CacheReadPerMTok)) / TokensPerMillion;
}
