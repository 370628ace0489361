using System;

namespace BridaVan.Caching;

/// <summary>
///     Controls how an agent loop caches its trajectory, mirroring the Python SDK's <c>CachingSettings</c>.
/// </summary>
public sealed record CachingOptions
{
    /// <summary>
    ///     Gets the trajectory caching strategy.
    /// </summary>
    public required CachingStrategy Strategy { get; init; }

    /// <summary>
    ///     Gets the directory in which cache files are stored.
    /// </summary>
    public string CacheDir { get; init; } = ".bridavan_cache";

    /// <summary>
    ///     Gets the name of the cache file to read.
    /// </summary>
    public string Filename { get; init; } = "";

    /// <summary>
    ///     Gets the options used when the agent writes a new cache file.
    /// </summary>
    public CacheWritingOptions Writing { get; init; } = new();

    /// <summary>
    ///     Gets the options used when the agent executes a cache file.
    /// </summary>
    public CacheExecutionOptions Execution { get; init; } = new();
}

/// <summary>
///     Controls how the agent writes cache files, mirroring the Python SDK's <c>CachingSettings.Writing</c>.
/// </summary>
public sealed record CacheWritingOptions
{
    /// <summary>
    ///     Gets the name of the cache file to write.
    /// </summary>
    public string Filename { get; init; } = "";

    /// <summary>
    ///     Gets the strategy used to identify which tool-call parameters should be represented as cache
    ///     parameters.
    /// </summary>
    public ParameterIdentificationStrategy ParameterIdentificationStrategy { get; init; }

    /// <summary>
    ///     Gets the method used to compute mid-execution visual validation hashes.
    /// </summary>
    public VisualValidationMethod VisualVerificationMethod { get; init; }

    /// <summary>
    ///     Gets the side length, in pixels, of the region around coordinate tool calls that is hashed for
    ///     mid-execution visual validation.
    /// </summary>
    public int VisualValidationRegionSize { get; init; } = 100;
}

/// <summary>
///     Controls how the agent executes a cache file, mirroring the Python SDK's
///     <c>CachingSettings.Execution</c>.
/// </summary>
public sealed record CacheExecutionOptions
{
    /// <summary>
    ///     Gets the delay between cached actions, allowing the UI to settle.
    /// </summary>
    public TimeSpan DelayTimeBetweenActions { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    ///     Gets a value indicating whether mid-execution visual validation of coordinate tool calls is skipped.
    /// </summary>
    public bool SkipVisualValidation { get; init; }

    /// <summary>
    ///     Gets the maximum number of differing bits between a recorded and a current visual hash that is
    ///     accepted as matching.
    /// </summary>
    public int VisualValidationThreshold { get; init; } = 10;
}
