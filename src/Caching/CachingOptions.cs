namespace BridaVan.Caching;

/// <summary>
/// Options controlling prompt caching.
/// Mirrors the Python SDK's CachingOptions.
/// </summary>
public sealed record CachingOptions
{
    /// <summary>Caching strategy to use.</summary>
    public required CachingStrategy Strategy { get; init; }

    /// <summary>Directory containing cache files.</summary>
    public string CacheDir { get; init; } = ".bridavan_cache";

    /// <summary>Name of the cache file to write.</summary>
    public string Filename { get; init; } = "";

    /// <summary>Options for writing new cache files.</summary>
    public CacheWritingOptions Writing { get; init; } = new();

    /// <summary>Options for executing cached trajectories.</summary>
    public CacheExecutionOptions Execution { get; init; } = new();
}

/// <summary>
/// Options for writing new cache files during execution.
/// Mirrors the Python SDK's CacheWritingOptions.
/// </summary>
public sealed record CacheWritingOptions
{
    /// <summary>Filename for cache file.</summary>
    public string Filename { get; init; } = "";

    /// <summary>Strategy for automatic parameter identification.</summary>
    public ParameterIdentificationStrategy ParameterIdentificationStrategy { get; init; }

    /// <summary>Visual verification method.</summary>
    public VisualValidationMethod VisualVerificationMethod { get; init; }

    /// <summary>Size of the verification region around click coordinates.</summary>
    public int VisualValidationRegionSize { get; init; } = 100;
}

/// <summary>
/// Options controlling cache execution behavior.
/// Mirrors the Python SDK's CacheExecutionOptions.
/// </summary>
public sealed record CacheExecutionOptions
{
    /// <summary>Delay between cached actions.</summary>
    public TimeSpan DelayTimeBetweenActions { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Skip visual verification during cache execution.</summary>
    public bool SkipVisualValidation { get; init; }

    /// <summary>Visual verification threshold.</summary>
    public int VisualValidationThreshold { get; init; } = 10;
}
