namespace BridaVan.Caching;

/// <summary>
/// Stores metadata of a cached execution.
/// </summary>
public sealed class CacheMetadata
{
    /// <summary>
    /// The version stamped onto cache files this SDK writes.
    /// </summary>
    public const string CurrentVersion = "0.3";

    /// <summary>Version of the cache format.</summary>
    public string Version { get; set; } = CurrentVersion;

    /// <summary>Whether the cache file is valid and can be used.</summary>
    public bool IsValid { get; set; } = true;

    /// <summary>When the cache file was created.</summary>
    public required DateTimeOffset CreatedAt { get; set; }

    /// <summary>The goal the agent set out to accomplish, taken from the recorded conversation.</summary>
    public string? Goal { get; set; }

    /// <summary>When the cache file was last executed.</summary>
    public DateTimeOffset? LastExecutedAt { get; set; }

    /// <summary>Token consumption of the recorded execution.</summary>
    public CacheTokenUsage? TokenUsage { get; set; }

    /// <summary>Records of failed execution attempts.</summary>
    public List<CacheFailure> Failures { get; set; } = [];

    /// <summary>Number of times this cache file was executed.</summary>
    public int ExecutionAttempts { get; set; }

    /// <summary>Reason for invalidation when <see cref="IsValid"/> is false.</summary>
    public string? InvalidationReason { get; set; }

    /// <summary>Visual validation configuration used during execution.</summary>
    public VisualValidationMetadata? VisualValidation { get; set; }
}

/// <summary>
/// Represents a failure that occurred during cached execution.
/// </summary>
public sealed record CacheFailure
{
    /// <summary>When the failure occurred.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Step index where the failure occurred.</summary>
    public required int StepIndex { get; init; }

    /// <summary>Error message describing the failure.</summary>
    public required string ErrorMessage { get; init; }

    /// <summary>Number of failures at this step.</summary>
    public required int FailureCountAtStep { get; init; }
}

/// <summary>
/// Configuration for visual Ui stability checks during cached execution.
/// </summary>
public sealed record VisualValidationMetadata
{
    /// <summary>
    /// Whether visual validation is enabled.
    /// </summary>
    public required bool Enabled { get; init; }

    /// <summary>
    /// Visual hashing method used for validation.
    /// </summary>
    public required VisualValidationMethod Method { get; init; }

    /// <summary>
    /// Side length, in pixels, of the square region of the image cropped around the
    /// interaction point.
    /// </summary>
    public required int RegionSize { get; init; }
}
