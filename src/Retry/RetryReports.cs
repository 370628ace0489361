using System.Threading;
using System.Net.Http;
using Polly;

namespace BridaVan.Retry;

internal static class RetryReports
{
    /// <summary>
    /// AsyncLocal scopes the observer to the current async flow and the flows it starts, so
    /// concurrent calls never see each other's reports.
    /// </summary>
    private static readonly AsyncLocal<Action<int, string, TimeSpan>?> Observer = new();

    public static IDisposable Observe(Action<int, string, TimeSpan> observer)
    {
        // The previous observer is saved and restored on dispose, so nested scopes unwind in
        // order.
        var previous = Observer.Value;
        Observer.Value = observer;
        return new Observation(previous);
    }

    public static void Report(int attempt, string reason, TimeSpan delay)
    {
        // With no observer in scope the report is dropped.
        Observer.Value?.Invoke(attempt, reason, delay);
    }

    public static string Describe(Outcome<HttpResponseMessage> outcome)
    {
        if (outcome.Result is { } response)
        {
            return $"HTTP {(int)response.StatusCode}";
        }

        // Falls back to fixed text when the outcome has neither a response nor an exception.
        return outcome.Exception?.Message ?? "the call failed";
    }

    private sealed class Observation : IDisposable
    {
        private readonly Action<int, string, TimeSpan>? previous;

        public Observation(Action<int, string, TimeSpan>? previous)
        {
            this.previous = previous;
        }

        public void Dispose()
        {
            Observer.Value = previous;
        }
    }
}
