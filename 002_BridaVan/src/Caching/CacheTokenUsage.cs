using System.Text.Json.Serialization;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Caching;

/// <summary>
/// Token usage tracked at cache-creation time.
/// </summary>
public sealed record CacheTokenUsage
{
    /// <summary>
    /// Copied from the run's accumulated usage when the cache file is generated.
    /// </summary>
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? CacheCreationInputTokens { get; init; }
    public long? CacheReadInputTokens { get; init; }
}
