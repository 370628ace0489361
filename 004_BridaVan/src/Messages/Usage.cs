namespace BridaVan.Messages
{
    /// <summary>
    /// Token usage information from Claude API.
    /// Contains counts of tokens used in input and output for a request.
    /// </summary>
    /// <param name="InputTokens">Number of input tokens consumed by the request.</param>
    /// <param name="OutputTokens">Number of output tokens produced by the request.</param>
    /// <param name="CacheCreationInputTokens">Number of input tokens written to the cache.</param>
    /// <param name="CacheReadInputTokens">Number of input tokens read from the cache.</param>
    public sealed record Usage(
        long InputTokens = 0,
        long OutputTokens = 0,
        long CacheCreationInputTokens = 0,
        long CacheReadInputTokens = 0)
    {
        /// <summary>
        /// Zero usage instance for initializing counters.
        /// </summary>
        public static Usage Zero { get; } = new(0, 0, 0, 0);

        /// <summary>
        /// Adds two Usage instances together by summing all token counts.
        /// </summary>
        /// <param name="left">First Usage instance.</param>
        /// <param name="right">Second Usage instance.</param>
        /// <returns>A new Usage instance with combined token counts.</returns>
        public static Usage operator +(Usage left, Usage right)
        {
            // Both operands must be non-null. Sums happen in the default unchecked context, so a
            // total past long.MaxValue wraps instead of throwing. Usage.Zero is the identity for
            // starting a running total.
            return new Usage(
                left.InputTokens + right.InputTokens,
                left.OutputTokens + right.OutputTokens,
                left.CacheCreationInputTokens + right.CacheCreationInputTokens,
                left.CacheReadInputTokens + right.CacheReadInputTokens);
        }
    }
}
