namespace BridaVan.Caching;

/// <summary>
/// Composite validator that combines multiple cache validation strategies.
/// Cache is invalidated if any validator returns true.
/// Use this for simple OR logic where all strategies are equally important.
/// </summary>
public sealed class CompositeCacheValidator : ICacheValidator
{
    private readonly List<ICacheValidator> _validators;

    public CompositeCacheValidator(IEnumerable<ICacheValidator>? validators = null)
    {
        // Copies the sequence into a private list so later changes to the caller's collection have
        // no effect; a null argument gives an empty list.
        _validators = [.. validators ?? []];
    }

    public string Name => "CompositeValidator";

    public void Add(ICacheValidator validator)
    {
        _validators.Add(validator);
    }
    
    /// <summary>
    /// Checks if cache should be invalidated based on all registered validators.
    /// Returns true if any validator says cache should be invalidated.
    /// </summary>
    public (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
    {
        var reasons = new List<string>();
        
        foreach (var validator in _validators)
        {
            var (invalidate, reason) = validator.ShouldInvalidate(cacheFile, stepIndex);
            // A validator that returns true with a null reason is ignored, so it alone cannot
            // invalidate the cache.
            if (invalidate && reason != null)
            {
                reasons.Add($"{validator.Name}: {reason}");
            }
        }

        // Reasons are joined with "; " in registration order, for example "StepFailureCount: ...;
        // StaleCache: ...". With no validators the result is always (false, null).
        return reasons.Count > 0 ? (true, string.Join("; ", reasons)) : (false, null);
    }
}
