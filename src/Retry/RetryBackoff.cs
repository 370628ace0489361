namespace BridaVan.Retry;

/// <summary>
/// Backoff strategies used between retries in <see cref="Retry"/>.
/// </summary>
public enum RetryBackoff
{
    /// <summary>
    /// Waits the delay returned by <see cref="BaseRetry.CalculateDelay"/> unchanged
    /// between attempts.
    /// </summary>
    Fixed,

    /// <summary>
    /// Waits the delay multiplied by the number of failed attempts, capped at
    /// <see cref="BaseRetryOptions.MaxDelay"/>.
    /// </summary>
    Linear,

    /// <summary>
    /// Waits the delay multiplied per failed attempt (see
    /// <see cref="BaseRetryOptions.ExponentialMultiplier"/>), capped at
    /// <see cref="BaseRetryOptions.MaxDelay"/>.
    /// </summary>
    Exponential
}
