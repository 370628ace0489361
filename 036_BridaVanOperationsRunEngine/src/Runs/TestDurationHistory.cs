using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// How long tests took in past runs, used to estimate how long a live run's remaining tests will take.
/// </summary>
/// <remarks>
/// Each test's expected duration is the median of its most recent executions (<see cref="Window"/> of them); <see cref="Overall"/> is
/// the mean across every measured test execution and serves as the last fallback in <see cref="RunProgress.From"/>.
/// </remarks>
public sealed class TestDurationHistory
{
    /// <summary>
    /// How many past executions of a test build its estimate. A prediction should track the graph as it is <b>now</b>, and old runs
    /// describe a test that has since been rewritten or shorn; five keeps the median robust to any single retry or outlier.
    /// </summary>
    public const int Window = 5;

    private readonly Dictionary<string, TimeSpan> _medians;

    private const int Halves = 2;

    private TestDurationHistory(Dictionary<string, TimeSpan> medians, TimeSpan? overall = null)
    {
        _medians = medians;
        Overall = overall;
    }

    /// <summary>Mean duration across all measured test executions, lifecycle bookends excluded; null when none was measured.</summary>
    public TimeSpan? Overall { get; }

    /// <summary>A test's expected duration, or null when this graph has never run it.</summary>
    public TimeSpan? For(string testName)
        => _medians.TryGetValue(testName, out var duration) ? duration : null;

    /// <summary>Builds the history from past runs, taken newest first.</summary>
    public static TestDurationHistory From(IEnumerable<RunStats> runs)
    {
        // First (= newest) Window durations per name; lifecycle bookends never count toward the overall mean.
        var durations = new Dictionary<string, List<TimeSpan>>(StringComparer.Ordinal);
        var measured = new List<TimeSpan>();
        // Sorting newest first is what makes the first Window durations seen per name the most
        // recent ones.
        foreach (var row in runs.OrderByDescending(r => r.Timestamp).SelectMany(r => r.AllRows))
        {
            // Rows whose duration cannot be parsed count toward neither the overall mean nor any
            // per-test median.
            if (SummaryCollector.ParseDuration(row.Duration) is not { } duration) continue;
            // Lifecycle rows still get their own median below; they are left out only of the
            // overall mean.
            if (!BridaVan.Operations.Run.Engine.Results.TestTally.IsLifecycleName(row.Name)) measured.Add(duration);
            if (!durations.TryGetValue(row.Name, out var recent))
                durations[row.Name] = recent = [];
            // Every measured row feeds the overall mean, even after its test already has Window
            // durations.
            if (recent.Count < Window) recent.Add(duration);
        }
        return new TestDurationHistory(
            durations.ToDictionary(p => p.Key, p => Median(p.Value), StringComparer.Ordinal),
            measured.Count > 0 ? RunProgress.Mean(measured) : null);
    }

    /// <summary>Median, the mean of the two middle values when the count is even.</summary>
    private static TimeSpan Median(List<TimeSpan> durations)
    {
        var ordered = durations.Order().ToList();
        var mid = ordered.Count / 2;
        // Example: 10, 20, 40, 50 s gives mid 2 and a median of (20 + 40) / 2 = 30 s; 10, 20, 40
        // gives 20 s.
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }

    /// <summary>No history.</summary>
    public static TestDurationHistory Empty { get; } = new(new Dictionary<string, TimeSpan>(StringComparer.Ordinal));
}
