namespace BridaVan.Caching;

/// <summary>
/// Invalidates cache if a specific step has failed too many times.
/// </summary>
public sealed class StepFailureCountValidator : ICacheValidator
{
    private readonly int _maxFailuresPerStep;

    public StepFailureCountValidator(int maxFailuresPerStep = 3)
    {
        _maxFailuresPerStep = maxFailuresPerStep;
    }

    public string Name => "StepFailureCount";

    public (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
    {
        // Without a step index this validator never invalidates, so whole-file checks skip it.
        if (stepIndex == null)
        {
            return (false, null);
        }
        
        var failuresForStep = cacheFile.Metadata.Failures.Count(f => f.StepIndex == stepIndex.Value);
        
        // The limit is inclusive: with the default of 3, the third recorded failure of the step
        // invalidates the cache.
        if (failuresForStep >= _maxFailuresPerStep)
        {
            return (true, $"Step {stepIndex} failed {failuresForStep} times (max: {_maxFailuresPerStep})");
        }

        return (false, null);
    }
}

/// <summary>
/// Invalidates the cache once the share of failed executions (failures over the total execution attempts
/// recorded in the metadata) exceeds a threshold. The rate is only evaluated after <c>minAttempts</c> executions.
/// </summary>
public sealed class TotalFailureRateValidator : ICacheValidator
{
    private readonly int _minAttempts;
    private readonly double _maxFailureRate;

    public TotalFailureRateValidator(int minAttempts = 10, double maxFailureRate = 0.5)
    {
        _minAttempts = minAttempts;
        _maxFailureRate = maxFailureRate;
    }

    public string Name => "TotalFailureRate";

    public (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
    {
        var totalAttempts = cacheFile.Metadata.ExecutionAttempts;

        // Below the minimum attempts the rate is never computed, so early failures cannot
        // invalidate the cache.
        if (totalAttempts < _minAttempts)
        {
            return (false, null);
        }

        var failureCount = cacheFile.Metadata.Failures.Count;
        // Example: 6 failures over 10 attempts gives 0.6, which exceeds the default 0.5. A rate of
        // exactly 0.5 does not. The zero guard matters only when minAttempts is 0 or less.
        var failureRate = totalAttempts > 0 ? (double)failureCount / totalAttempts : 0;
        
        if (failureRate > _maxFailureRate)
        {
            return (true, $"Failure rate {FormatPercent(failureRate)} exceeds {FormatPercent(_maxFailureRate)} after {totalAttempts} attempts");
        }

        return (false, null);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point fixed, for example 0.6 gives "60.0%".
    /// </summary>
    private static string FormatPercent(double rate) => (rate * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
}

/// <summary>
/// Invalidates cache if the last recorded execution is more than <c>maxAgeDays</c> old
/// and there are failures.
/// </summary>
public sealed class StaleCacheValidator : ICacheValidator
{
    private readonly int _maxAgeDays;

    public StaleCacheValidator(int maxAgeDays = 30)
    {
        _maxAgeDays = maxAgeDays;
    }

    public string Name => "StaleCache";

    public (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null)
    {
        var lastExecutedAt = cacheFile.Metadata.LastExecutedAt;
        
        if (lastExecutedAt == null)
        {
            return (false, null);
        }

        // Age alone never invalidates; a cache with no recorded failures is kept however old it
        // is.
        if (cacheFile.Metadata.Failures.Count == 0)
        {
            return (false, null);
        }

        // Both sides are in UTC, so the offset of the stored time does not change the age.
        var age = DateTimeOffset.UtcNow - lastExecutedAt.Value.ToUniversalTime();
        if (age > TimeSpan.FromDays(_maxAgeDays))
        {
            return (true, $"Cache not successfully executed in {(int)age.TotalDays} days and has failures");
        }

        return (false, null);
    }
}
