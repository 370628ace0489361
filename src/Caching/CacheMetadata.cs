namespace BridaVan.Caching;

/// <summary>
/// Validity and quality metadata of a cached trajectory (persisted as part of
/// its <see cref="CacheFile"/>): the recording goal, record/execution timestamps, the optional
/// token-usage statistics of the recorded run, failure and
/// attempt counters, an explicit invalidation reason, and the visual
/// validation configuration.
/// </summary>
public sealed class CacheMetadata
{
    /// <summary>The current cache file format version the runtime writes and understands.</summary>
    public const string CurrentVersion = "0.3";

    /// <summary>The cache file format version.</summary>
    public string Version { get; set; } = CurrentVersion;

    /// <summary>When the trajectory was recorded.</summary>
    public required DateTimeOffset CreatedAt { get; set; }

    /// <summary>A human-readable goal label (the recording goal, or the trajectory name).</summary>
    public string? Goal { get; set; }

    /// <summary>When the trajectory was last executed from cache.</summary>
    public DateTimeOffset? LastExecutedAt { get; set; }

    /// <summary>Whether the cached trajectory is still considered reliable.</summary>
    public bool IsValid { get; set; } = true;

    /// <summary>The optional token-usage statistics of the recorded run.</summary>
    public CacheTokenUsage? TokenUsage { get; set; }

    /// <summary>How often the trajectory was replayed from cache.</summary>
    public int ExecutionAttempts { get; set; } = 0;

    /// <summary>Why the cache was invalidated, when it is no longer considered reliable.</summary>
    public string? InvalidationReason { get; set; }

    /// <summary>Steps that failed during replay, with the context needed to diagnose them.</summary>
    public List<CacheFailure> Failures { get; set; } = [];

    /// <summary>The visual validation configuration the trajectory was recorded with, or <c>null</c> when it has none.</summary>
    public VisualValidationMetadata? VisualValidation { get; set; } = null;
}
