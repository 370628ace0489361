using System.Text.Json.Serialization;

namespace BridaVan.Caching;

/// <summary>
/// Token usage as reported by a model provider.
/// </summary>
public sealed record CacheTokenUsage
{
    /// <summary>
    /// All counts are nullable, so a field the provider leaves out stays null instead of reading as
    /// zero.
    /// </summary>
    [JsonPropertyName("input_tokens")]
    public long? InputTokens { get; init; }

    [JsonPropertyName("output_tokens")]
    public long? OutputTokens { get; init; }

    [JsonPropertyName("cache_creation_input_tokens")]
    public long? CacheCreationInputTokens { get; init; }

    [JsonPropertyName("cache_read_input_tokens")]
    public long? CacheReadInputTokens { get; init; }
}
