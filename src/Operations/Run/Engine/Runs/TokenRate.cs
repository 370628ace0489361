namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>USD per million tokens for each class of LLM token — what the run cost at the provider's
/// list price.</summary>
/// <param name="InputPerMTok">Uncached input tokens.</param>
/// <param name="OutputPerMTok">Generated tokens.</param>
/// <param name="CacheWritePerMTok">Tokens the provider stores into its prompt cache.</param>
/// <param name="CacheReadPerMTok">Tokens served from the prompt cache.</param>
public readonly record struct TokenRate(
    decimal InputPerMTok, decimal OutputPerMTok, decimal CacheWritePerMTok, decimal CacheReadPerMTok)
{
    private const decimal TokensPerMillion = 1_000_000m;

    /// <summary>USD for the given token counts at this rate.</summary>
    public decimal Cost(long inputTokens, long outputTokens, long cacheWriteTokens, long cacheReadTokens)
    {
        // Each product is computed in decimal before dividing, e.g. 2,000,000 input at 3 plus
        // 500,000 output at 15 gives (6,000,000 + 7,500,000) / 1,000,000 = 13.5.
        return (inputTokens * InputPerMTok + outputTokens * OutputPerMTok
                + cacheWriteTokens * CacheWritePerMTok + cacheReadTokens * CacheReadPerMTok)
               / TokensPerMillion;
    }
}
