using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;

namespace BridaVan.Retry;

/// <summary>
///     Retry policy applied around an SDK call.
/// </summary>
public sealed record RetryOptions
{
    /// <summary>
    /// Codes are compared as int, so values with no HttpStatusCode member, such as 521–529, still
    /// match.
    /// </summary>
    private static readonly HashSet<int> RetryableStatusCodes =
    [
        408,
        429,
        500,
        502,
        503,
        504,
        // Observed wrapping upstream timeouts and capacity failures.
        521, 522, 524, 529
    ];

    /// <summary>
    /// With these defaults the retry waits are 30 s, 60 s and 120 s: exponential doubling from
    /// BaseDelay, capped at MaxDelay, over three retries. A Retry-After hint replaces the computed
    /// wait.
    /// </summary>
    private readonly RetryBackoff backoff = RetryBackoff.Exponential;
    private readonly TimeSpan baseDelay = TimeSpan.FromSeconds(30);
    private readonly TimeSpan maxDelay = TimeSpan.FromSeconds(120);
    private readonly int maxRetries = 3;

    public int MaxRetries
    {
        get => maxRetries;
        init => maxRetries = value;
    }

    public TimeSpan BaseDelay
    {
        get => baseDelay;
        init => baseDelay = value;
    }

    public TimeSpan MaxDelay
    {
        get => maxDelay;
        init => maxDelay = value;
    }

    public RetryBackoff Backoff
    {
        get => backoff;
        init => backoff = value;
    }

    /// <summary>SDK default policy for convenience overloads and direct constructors.</summary>
    public static RetryOptions Default { get; } = new();

    public static bool IsRetryableStatusCode(HttpStatusCode statusCode)
    {
        return RetryableStatusCodes.Contains((int)statusCode);
    }

    internal ResiliencePipeline<HttpResponseMessage> BuildHttpPipeline()
    {
        var builder = new ResiliencePipelineBuilder<HttpResponseMessage>();
        // Only a TaskCanceledException wrapping a TimeoutException is retried, which is what
        // HttpClient raises on its own timeout. Cancellation by the caller carries no such inner
        // exception and is not retried.
        var options = new RetryStrategyOptions<HttpResponseMessage>
        {
            MaxRetryAttempts = maxRetries,
            Delay = baseDelay,
            MaxDelay = maxDelay,
            BackoffType = backoff switch
            {
                RetryBackoff.Fixed => DelayBackoffType.Constant,
                RetryBackoff.Linear => DelayBackoffType.Linear,
                _ => DelayBackoffType.Exponential
            },
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .Handle<HttpRequestException>()
                .Handle<TaskCanceledException>(exception => exception.InnerException is TimeoutException)
                .HandleResult(response => IsRetryableStatusCode(response.StatusCode)),
            DelayGenerator = arguments =>
            {
                // Result is null when the attempt threw, so exceptions always fall through to the
                // computed backoff.
                var retryAfter = arguments.Outcome.Result?.Headers.RetryAfter;
                // A relative delay takes precedence over an absolute date.
                if (retryAfter?.Delta is { } delta)
                {
                    return ValueTask.FromResult<TimeSpan?>(delta);
                }

                if (retryAfter?.Date is { } date)
                {
                    var delay = date - DateTimeOffset.UtcNow;
                    // A Retry-After date that is already past is ignored, and the computed backoff
                    // is used instead.
                    if (delay > TimeSpan.Zero)
                    {
                        return ValueTask.FromResult<TimeSpan?>(delay);
                    }
                }

                // Returning null tells Polly to use the delay from BackoffType, BaseDelay and
                // MaxDelay.
                return ValueTask.FromResult<TimeSpan?>(null);
            },
            OnRetry = arguments =>
            {
                // Polly's AttemptNumber is zero-based, so the first retry is reported as attempt
                // 1.
                RetryReports.Report(
                    arguments.AttemptNumber + 1,
                    RetryReports.Describe(arguments.Outcome),
                    arguments.RetryDelay);
                return default;
            }
        };

        return builder.AddRetry(options).Build();
    }
}
