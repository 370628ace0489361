using System.Net;
using Polly;
using Polly.Retry;

namespace BridaVan.Retry;

public sealed record RetryOptions
{
    private static readonly HashSet<int> RetryableStatusCodes =
    [
        (int)HttpStatusCode.RequestTimeout,
        (int)HttpStatusCode.TooManyRequests,
        (int)HttpStatusCode.InternalServerError,
        (int)HttpStatusCode.BadGateway,
        (int)HttpStatusCode.ServiceUnavailable,
        (int)HttpStatusCode.GatewayTimeout,
        521,
        522,
        524,
        529
    ];

    /// <summary>
    /// Counts retries after the first attempt, so 3 allows up to 4 calls in total.
    /// </summary>
    public int MaxRetries { get; init; } = 3;

    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(120);

    public RetryBackoff Backoff { get; init; } = RetryBackoff.Exponential;

    public static RetryOptions Default { get; } = new();

    public static bool IsRetryableStatusCode(HttpStatusCode statusCode)
        => RetryableStatusCodes.Contains((int)statusCode);

    internal ResiliencePipeline<HttpResponseMessage> BuildHttpPipeline()
    {
        var builder = new ResiliencePipelineBuilder<HttpResponseMessage>();

        // With the defaults, exponential waits are 30s, 60s, then 120s, and MaxDelay caps any
        // further doubling. A TaskCanceledException is retried only when it wraps a
        // TimeoutException, so caller cancellation stops immediately.
        var options = new RetryStrategyOptions<HttpResponseMessage>
        {
            MaxRetryAttempts = MaxRetries,
            Delay = BaseDelay,
            MaxDelay = MaxDelay,
            BackoffType = Backoff switch
            {
                RetryBackoff.Fixed => DelayBackoffType.Constant,
                RetryBackoff.Linear => DelayBackoffType.Linear,
                _ => DelayBackoffType.Exponential
            },
            // Retry on transport errors, timeouts and retryable status codes.
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .Handle<HttpRequestException>()
                .Handle<TaskCanceledException>(
                    exception => exception.InnerException is TimeoutException)
                .HandleResult(response => IsRetryableStatusCode(response.StatusCode)),
            // Honor the service's Retry-After hint when it asks us to slow down.
            DelayGenerator = args =>
            {
                var retryAfter = args.Outcome.Result?.Headers.RetryAfter;

                // A relative Retry-After takes precedence over an absolute date.
                if (retryAfter?.Delta is { } delta)
                {
                    return new ValueTask<TimeSpan?>(delta);
                }

                if (retryAfter?.Date is { } date)
                {
                    var wait = date - DateTimeOffset.UtcNow;

                    // A date already past falls through to the configured backoff.
                    if (wait > TimeSpan.Zero)
                    {
                        return new ValueTask<TimeSpan?>(wait);
                    }
                }

                // Null makes Polly use the configured backoff delay for this attempt.
                return new ValueTask<TimeSpan?>((TimeSpan?)null);
            }
        };

        return builder.AddRetry(options).Build();
    }
}
