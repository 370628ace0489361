namespace BridaVan.Messages;

/// <summary>
/// Token usage counts, which can be summed with the <c>+</c> operator.
/// </summary>
/// <param name="InputTokens">The number of input tokens.</param>
/// <param name="OutputTokens">The number of output tokens.</param>
/// <param name="CacheCreationInputTokens">The number of input tokens used to create cache entries.</param>
/// <param name="CacheReadInputTokens">The number of input tokens read from cache entries.</param>
public sealed record Usage(
  long InputTokens = 0,
  long OutputTokens = 0,
  long CacheCreationInputTokens = 0,
  long CacheReadInputTokens = 0)
{
  /// <summary>
  /// Gets a <see cref="Usage"/> value initialized to zero for all token categories.
  /// </summary>
  public static Usage Zero { get; } = new();

  /// <summary>
  /// Adds two usage values together by summing all token categories.
  /// </summary>
  /// <param name="left">The left operand.</param>
  /// <param name="right">The right operand.</param>
  /// <returns>A <see cref="Usage"/> value containing the combined token counts.</returns>
  public static Usage operator +(Usage left, Usage right) =>
    new(
      left.InputTokens + right.InputTokens,
      left.OutputTokens + right.OutputTokens,
      left.CacheCreationInputTokens + right.CacheCreationInputTokens,
      left.CacheReadInputTokens + right.CacheReadInputTokens);
}
