namespace BridaVan.Caching;

/// <summary>
/// Interface for cache validators.
/// Validators are checked in priority order - first match invalidates the cache.
/// </summary>
public interface ICacheValidator
{
    /// <summary>
    /// Name of this validator for debugging
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Check if cache should be invalidated.
    /// </summary>
    /// <param name="cacheFile">The cache file to validate</param>
    /// <param name="stepIndex">The step index for which to validate (0-based). If null, validates the entire cache file.</param>
    /// <returns>(shouldInvalidate, reason)</returns>
    (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null);
}
