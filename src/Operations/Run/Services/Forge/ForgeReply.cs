using BridaVan.Messages;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// One reply from a Forge model: the text it wrote plus what the call cost.
/// </summary>
/// <param name="Text">The model's reply text.</param>
/// <param name="InputTokens">Input tokens this reply consumed.</param>
/// <param name="OutputTokens">Output tokens this reply consumed.</param>
/// <param name="CacheWriteTokens">Tokens written to the prompt cache.</param>
/// <param name="CacheReadTokens">Tokens read back from the prompt cache.</param>
/// <param name="ModelId">The id of the model the call ran on, for pricing its cost.</param>
/// <param name="ModelLabel">The human-readable label of that model, for displaying its cost.</param>
/// <param name="StopReason">
/// Why the model stopped generating this reply, when the provider reported it. <c>null</c>
/// when the provider gave no reason.
/// </param>
public sealed record ForgeReply(
    string Text,
    long InputTokens,
    long OutputTokens,
    long CacheWriteTokens,
    long CacheReadTokens,
    string ModelId,
    string ModelLabel,
    StopReason? StopReason = null
)
{
    /// <summary>
    /// Whether generation was cut off by the model's output-token budget
    /// (<see cref="StopReason.MaxTokens"/>) rather than completing on its own.
    /// </summary>
    public bool Truncated => StopReason == global::BridaVan.Messages.StopReason.MaxTokens;
}
