using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// The live summary pill's counter and remaining-time clock.
/// <para/>
/// A test at file granularity: its attempts bundle into one step and its
/// retries don't count as extra work. Held-back steps — locally skipped, or
/// cascaded past a <c>needs</c> — count as finished, but their expected
/// duration isn't added. <c>RunningEstimate</c> appears only mid-step.
/// </summary>
public sealed record RunProgress(
    int Finished,
    int Total,
    TimeSpan? PendingEstimate,
    TimeSpan? RunningEstimate,
    DateTimeOffset? RunningSince)
{
    /// <summary>
    /// The headline countdown — what the clock reads at <paramref name="now"/>.
    /// Between steps it is the queued work. Mid-step it adds <c>RunningEstimate</c>
    /// minus the elapsed, floored at the queued work alone, and is <c>null</c> once
    /// the finishing step is <i>overdue</i> (past its estimate) and nothing is queued.
    /// A finishing step with <i>no</i> estimate reads nothing at all: its own
    /// elapsed is no remainder.
    /// </summary>
    public TimeSpan? RemainingAt(DateTimeOffset now)
    {
        // Without a figure for the queued work the clock reads nothing, even when the step now
        // running has an estimate.
        if (PendingEstimate is not { } pending)
        {
            return null;
        }

        // Between steps the queued work is the whole remainder.
        if (RunningSince is not { } since)
        {
            return pending;
        }

        if (RunningEstimate is not { } estimate)
        {
            return null;
        }

        // Example: estimate 90s, started 60s ago, 30s queued: left is 30s and the clock reads 60s.
        var left = estimate - (now - since);
        if (left > TimeSpan.Zero)
        {
            return pending + left;
        }

        // An overdue step adds nothing; a zero queue reads null rather than a stalled zero.
        return pending > TimeSpan.Zero ? pending : null;
    }

    /// <summary>A step the pipe emitted but that never ran — locally declined or hard-blocked.</summary>
    private static bool IsHeldBack(TestExecutionSegment segment) =>
        segment.Status is "blocked" or "skipped";

    /// <summary>
    /// Counts the finished steps against the plan and estimates the queued and
    /// running work from history, falling back to the run's observed pace.
    /// </summary>
    public static RunProgress From(
        IReadOnlyList<string> planned,
        IReadOnlyList<ChatMessage> messages,
        TestDurationHistory history)
    {
        var segments = TestExecutionSegmenter.Segment(messages);
        // Steps with a status are finished; a trailing one without is still running.
        var finished = segments.Where(s => s.Status != null).ToList();
        // Only the last segment can still be running; a status-less step earlier in the list
        // counts as neither finished nor running.
        var running = segments.Count > 0 && segments[^1].Status == null
            ? segments[^1]
            : null;

        // For a test without history, the run's observed pace is a better
        // guess than the persisted overall mean. Held-back steps ran in no
        // measurable time, so they stay out of the observed pace.
        var livePace = finished
            .Where(s => !IsHeldBack(s))
            .Select(s => s.EndedAt is { } ended && s.StartedAt is { } start
                ? ended - start : null as TimeSpan?)
            .OfType<TimeSpan>()
            .ToList() is { Count: > 0 } timed
                ? Mean(timed) : null as TimeSpan?;

        TimeSpan? Estimate(string name) => history.For(name) ?? livePace ?? history.Overall;

        // Every planned step not started yet; the finishing step's own remainder
        // rides separately in RunningEstimate. Summed only while every step has
        // an estimate, so the figure is never quietly short of work it can see.
        TimeSpan? pending = TimeSpan.Zero;
        // Plan order is assumed to match emission order: the first segments.Count names are taken
        // as started, finished or running.
        foreach (var name in planned.Skip(segments.Count))
        {
            // Once one queued test has no estimate, the sum stays null for the rest of the loop.
            pending = pending == null || Estimate(name) is not { } queued ? null : pending + queued;
        }

        // The running step's estimate is looked up by its sanitized file stem, the same key the
        // history rows use.
        var finishingEstimate = running?.File is not { } runningFile ? null : Estimate(TestName(runningFile));
        // Capped at the plan size so extra emitted steps never push the counter past the total.
        var done = Math.Min(finished.Count, planned.Count);
        return new RunProgress(done, planned.Count, pending, finishingEstimate, running?.StartedAt);
    }

    /// <summary>
    /// The planned table's row name: the file stem, sanitized exactly as the
    /// runtime names its <c>run_test</c> calls.
    /// </summary>
    private static string TestName(string file) =>
        TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(file));

    /// <summary>
    /// Callers must pass a non-empty collection, or the division by zero throws.
    /// </summary>
    internal static TimeSpan Mean(IReadOnlyCollection<TimeSpan> durations) =>
        TimeSpan.FromTicks(durations.Sum(d => d.Ticks) / durations.Count);
}
