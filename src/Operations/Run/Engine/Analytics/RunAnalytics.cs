namespace BridaVan.Operations.Run.Engine.Analytics;

using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;

/// <summary>
///     Inputs shared by a run's lifecycle analytics: where the run came from, the host's CLI mode, the resolved
///     device class. Captured once, where the run launches.
/// </summary>
/// <param name="Source">Which runner launched the run.</param>
/// <param name="CliMode">
///     The host's resolved CLI mode — null where there is no CLI host.
/// </param>
/// <param name="DeviceKind">The resolved device class (even for device-less runs).</param>
public sealed record RunAnalyticsFacts(
    RunSource Source,
    AnalyticsCliMode? CliMode,
    DeviceKind DeviceKind);

/// <summary>
///     Pure builders for the two run lifecycle events: what turns the runner's end and its finished report into
///     the bounded vocabulary the analytics backend joins.
/// </summary>
public static class RunAnalytics {
    /// <summary>The run has started — the start carries no end.</summary>
    /// <param name="facts">The run's captured facts.</param>
    /// <param name="plannedTests">How many tests the run was asked to execute.</param>
    /// <returns>The event.</returns>
    public static RunStarted Started(RunAnalyticsFacts facts, int plannedTests) =>
        new(facts.Source, facts.CliMode, facts.DeviceKind, plannedTests);

    /// <summary>
    ///     A run's completion: the per-test counts come from the finished report, bucketed by outcome; a verdict
    ///     that maps to no outcome counts as broken.
    /// </summary>
    /// <param name="facts">The run's captured facts.</param>
    /// <param name="end">How the run concluded.</param>
    /// <param name="rows">The finished report's summary rows — tests and the lifecycle rows beside them.</param>
    /// <param name="duration">The measured wall time; it ships as rounded whole seconds.</param>
    /// <returns>The event.</returns>
    public static RunCompleted Completed(RunAnalyticsFacts facts, RunEnd end, IEnumerable<SummaryRow> rows,
        TimeSpan duration) {
        // Lifecycle rows are scaffolding, not tests — excluded from every count.
        var counts = new Dictionary<TestOutcome, int>();
        // An outcome never seen reads as 0, so every count in the event is always present.
        int Count(TestOutcome outcome) => counts.GetValueOrDefault(outcome);
        // Rows are filtered by name, so a test whose name matches a lifecycle name is left out of
        // the counts as well.
        foreach (var row in rows.Where(r => !TestTally.IsLifecycleName(r.Name))) {
            // A status that maps to no outcome is counted as Broken rather than dropped, so the
            // buckets add up to the number of non-lifecycle rows.
            var bucket = TestOutcomes.FromReportVerdict(row.Status) ?? TestOutcome.Broken;
            counts[bucket] = counts.GetValueOrDefault(bucket) + 1;
        }

        // Duration rounds to whole seconds, e.g. 2.5 s gives 2 and 3.5 s gives 4 under
        // Math.Round's default to-even rule; the cast to int overflows for spans longer than
        // int.MaxValue seconds.
        return new RunCompleted(facts.Source, facts.CliMode, facts.DeviceKind, end, Count(TestOutcome.Passed),
            Count(TestOutcome.Warning), Count(TestOutcome.Failed), Count(TestOutcome.Unclear), Count(TestOutcome.Broken),
            Count(TestOutcome.Blocked), Count(TestOutcome.Skipped), Count(TestOutcome.Stopped),
            (int)Math.Round(duration.TotalSeconds));
    }
}
