using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Where a live run stands, for the report: how many tests are done, plus an educated guess at how long the rest — and the test still
/// going — will take.
/// </summary>
public sealed record RunProgress(
    int Finished,
    int Total,
    TimeSpan? PendingEstimate,
    TimeSpan? RunningEstimate,
    DateTimeOffset? RunningSince)
{
    /// <summary>Time left at <paramref name="now"/>: the untouched tests' estimates, plus the running test's estimated remainder (never negative).</summary>
    public TimeSpan? RemainingAt(DateTimeOffset now)
    {
        // An unknown pending estimate makes the remaining time unknown, even if the running test
        // has an estimate.
        if (PendingEstimate is not { } pending) return null;
        if (RunningSince is not { } since) return pending;
        // A running test with no estimate makes the total unknown rather than leaving it out.
        if (RunningEstimate is not { } running) return null;
        // Example: estimate 3 min, running for 1 min, pending 10 min gives 12 min left.
        var left = running - (now - since);
        if (left > TimeSpan.Zero) return pending + left;
        // The running test is over its estimate: only the untouched tests' estimates remain, or nothing is known when there are none.
        return pending > TimeSpan.Zero ? pending : null;
    }

    /// <summary>
    /// Reads the live run off its execution transcript — works mid-flight, when the run has no <c>run_meta.json</c> yet.
    /// </summary>
    /// <remarks>
    /// Every test the graph has handed the agent says where it stands (<see cref="TestExecutionSegment.Status"/> is null only for the
    /// running one); a finished test's own wall time — its first turn to its result — calibrates this run's pace, and
    /// <see cref="TestDurationHistory"/> supplies what this run can't know yet: its past, and one test's part in it.
    /// </remarks>
    public static RunProgress From(IReadOnlyList<string> planned, IReadOnlyList<ChatMessage> messages, TestDurationHistory history)
    {
        var segments = TestExecutionSegmenter.Segment(messages);
        var finished = segments.Where(s => s.Status is not null).ToList();
        // Only the last segment can be the running one; a null status earlier in the list is
        // counted as neither finished nor running.
        var running = segments.Count > 0 && segments[^1].Status is null ? segments[^1] : null;
        // Blocked tests are left out of the live pace, and segments without an end time drop out
        // through OfType.
        var durations = finished.Where(s => s.Status != "blocked")
                                .Select(s => s.EndedAt - s.StartedAt)
                                .OfType<TimeSpan>().ToList();
        var livePace = durations.Count > 0 ? Mean(durations) : (TimeSpan?)null;

        // The pace behind an estimate for one test: its own past, else the run's so far, else the past runs' overall mean; null when
        // none of these is known.
        TimeSpan? Estimate(string name) => history.For(name) ?? livePace ?? history.Overall;

        // Tests that haven't reached the agent yet: one unknown estimate makes the whole sum unknown.
        var pending = TimeSpan.Zero as TimeSpan?;
        // Skipping by segment count assumes segments line up with the planned order one to one;
        // the running test is skipped here and estimated on its own.
        foreach (var file in planned.Skip(segments.Count))
            pending = pending is { } left && Estimate(TestName(file)) is { } estimate ? left + estimate : null;
        return new RunProgress(
            Finished: Math.Min(finished.Count, planned.Count),
            Total: planned.Count,
            PendingEstimate: pending,
            RunningEstimate: running?.File is { } file ? Estimate(TestName(file)) : null,
            RunningSince: running?.StartedAt);
    }

    /// <summary>A planned file -> the name the agent reports it under (its sanitized stem) — the key the history is kept under.</summary>
    private static string TestName(string file) => TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(file));

    /// <summary>
    /// Integer tick division truncates; the caller must pass a non-empty collection or this divides
    /// by zero.
    /// </summary>
    internal static TimeSpan Mean(IReadOnlyCollection<TimeSpan> durations)
        => TimeSpan.FromTicks(durations.Sum(d => d.Ticks) / durations.Count);
}
