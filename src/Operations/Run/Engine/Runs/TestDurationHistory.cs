using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Typical wall time per test name, at test-file granularity — one figure per
/// planned table row: the median over the most recent run summaries.
/// </summary>
public sealed class TestDurationHistory
{
    /// <summary>
    /// How many of a test's most recent timed attempts feed its median.
    /// </summary>
    public const int Window = 5;

    /// <summary>
    /// Keyed ordinally, so test names match only with exact case.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _medians;

    private const int Halves = 2;

    private TestDurationHistory(Dictionary<string, TimeSpan> medians, TimeSpan? overall = null)
    {
        _medians = medians;
        Overall = overall;
    }

    /// <summary>
    /// Mean wall time across every timed attempt in the runs, lifecycle rows
    /// left out; null when none was timed.
    /// </summary>
    public TimeSpan? Overall { get; }

    /// <summary>
    /// Median of the most recent recorded attempts for <paramref name="testName"/>,
    /// or null when that test has no history.
    /// </summary>
    public TimeSpan? For(string testName) =>
        _medians.TryGetValue(testName, out var median) ? median : null;

    /// <summary>
    /// Rows without a parseable duration are skipped entirely, so they neither fill a window nor
    /// feed the overall mean.
    /// </summary>
    public static TestDurationHistory From(IEnumerable<RunStats> runs)
    {
        var durations = new Dictionary<string, List<TimeSpan>>(StringComparer.Ordinal);
        var timed = new List<TimeSpan>();
        // Newest runs first, so each test's window holds its latest attempts.
        foreach (var row in runs.OrderByDescending(r => r.Timestamp).SelectMany(r => r.AllRows))
        {
            // Unparseable or missing durations leave no trace in the history.
            if (SummaryCollector.ParseDuration(row.Duration) is not { } took)
            {
                continue;
            }

            // Lifecycle rows are suite plumbing, not test work, so they stay
            // out of the run's pace.
            if (!TestTally.IsLifecycleName(row.Name))
            {
                // Lifecycle rows still get their own median below; they are left out only of the
                // overall mean.
                timed.Add(took);
            }

            if (!durations.TryGetValue(row.Name, out var taken))
            {
                durations[row.Name] = taken = new List<TimeSpan>();
            }

            // Older attempts past the window are dropped, but they still count toward the overall
            // mean.
            if (taken.Count < Window)
            {
                taken.Add(took);
            }
        }

        var medians = durations.ToDictionary(
            pair => pair.Key,
            pair => Median(pair.Value),
            StringComparer.Ordinal);
        // The overall figure is null when no non-lifecycle row was timed.
        return new TestDurationHistory(medians, timed.Count > 0 ? RunProgress.Mean(timed) : null);
    }

    private static TimeSpan Median(List<TimeSpan> durations)
    {
        var ordered = durations.Order().ToList();
        // Example: four values 2s, 4s, 6s, 10s give mid 2 and median (4s + 6s) / 2 = 5s.
        var mid = ordered.Count / Halves;
        // Even counts have no middle element, so split the two around it.
        return ordered.Count % Halves == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / Halves;
    }

    /// <summary>
    /// With no medians and no overall mean, every lookup returns null.
    /// </summary>
    public static TestDurationHistory Empty { get; } = new(
        new Dictionary<string, TimeSpan>(StringComparer.Ordinal));
}
