using System.Globalization;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// What the conversation's header says about its run — status, identity, clock, progress — for a
/// run watched live or one read back from the history.
/// </summary>
public sealed record ConversationHeadline
{
    /// <summary>No run: the header shows its plain title.</summary>
    public static ConversationHeadline None { get; } = new();

    /// <summary>The live run's status; null for a history entry.</summary>
    public RunStatus? Status { get; init; }

    public RunIdentity Identity { get; init; } = new();

    public RunClock Clock { get; init; } = new();

    /// <summary>The live run's counter and remaining-time clock.</summary>
    public RunProgress? Progress { get; init; }

    /// <summary>The tests the run declared, in run order; the tiles are built from them.</summary>
    public IReadOnlyList<string>? PlannedTests { get; init; }

    /// <summary>The verdicts known so far, by test name.</summary>
    public IReadOnlyDictionary<string, TestOutcome>? PlannedOutcomes { get; init; }

    /// <summary>The device profile the run executes on.</summary>
    public string? Device { get; init; }

    public decimal? Cost { get; init; }

    /// <summary>The name the header shows; null when nothing names the run.</summary>
    public string? DisplayName => Identity.Name;

    /// <summary>While the clock runs, the header re-renders every second.</summary>
    public bool IsTicking => Clock is { StartedAt: not null, EndedAt: null } && Status is not null;

    public static ConversationHeadline ForLive(Services.Runs.Run run, RunProgress? progress)
    {
        var (kindIcon, kindText) = RunDisplay.KindBadge(run.Plan);
        var (_, trigger) = RunDisplay.TriggerBadge(run.Source, run.SourceDetail);
        return new ConversationHeadline
        {
            Status = run.Status,
            Identity = new RunIdentity(RunDisplay.Name(run), kindIcon, kindText, RunDisplay.TriggerLabel(run.Source), trigger),
            Clock = new RunClock(run.ExecutionStartedAt ?? run.StartedAt, run.EndedAt),
            Progress = progress,
            PlannedTests = run.PlannedTests,
            Device = run.ProfileName,
        };
    }

    public static ConversationHeadline ForHistory(RunSummary run)
    {
        var (kindIcon, kindText) = RunDisplay.KindBadge(run.Plan);
        var identity = run.Source is { } source
            ? new RunIdentity(run.Title, kindIcon, kindText, RunDisplay.TriggerLabel(source), RunDisplay.TriggerBadge(source, run.SourceDetail).Text)
            : new RunIdentity(run.Title, kindIcon, kindText);
        var outcomes = new Dictionary<string, TestOutcome>(StringComparer.Ordinal);
        foreach (var test in run.Tests)
        {
            if (TestOutcomes.FromReportVerdict(test.Status) is { } outcome)
            {
                outcomes[test.Name] = outcome;
            }
        }

        return new ConversationHeadline
        {
            Identity = identity,
            Clock = new RunClock(run.ExecutionStartedAt ?? run.StartedAt, run.EndedAt),
            PlannedTests = run.PlannedTests,
            PlannedOutcomes = outcomes,
            Device = run.ProfileName,
            Cost = run.TotalCost,
        };
    }

    /// <summary>How many of the run's tests had each outcome, in outcome order; outcomes nobody had are left out.</summary>
    public static IReadOnlyList<OutcomeTally> Tally(RunSummary run) => run.Tests
        .Where(t => t.Status is { } status && TestTally.Counts(t.Name, status))
        .Select(t => TestOutcomes.FromReportVerdict(t.Status))
        .OfType<TestOutcome>()
        .GroupBy(o => o)
        .OrderBy(g => g.Key)
        .Select(g => new OutcomeTally(g.Key, g.Count()))
        .ToList();

    /// <summary>
    /// The header's facts at <paramref name="now"/>: device, progress (unless the tiles show it),
    /// elapsed time and what is left, and the cost.
    /// </summary>
    public IReadOnlyList<HeadlineFact> FactsAt(DateTimeOffset now, bool tilesShown)
    {
        var facts = new List<HeadlineFact>();
        if (Device is { Length: > 0 } device)
        {
            facts.Add(new HeadlineFact(device));
        }

        if (!tilesShown && Progress is { Total: > 0 } progress)
        {
            facts.Add(new HeadlineFact($"{progress.Finished}/{progress.Total} tests"));
        }

        facts.AddRange(ClockFacts(now));
        if (Cost is { } cost)
        {
            facts.Add(new HeadlineFact(CostFormat.Usd(cost)));
        }

        return facts;
    }

    /// <summary>The line under the tiles: how many have each outcome, then the clock.</summary>
    public IReadOnlyList<HeadlineFact> TileSummaryAt(DateTimeOffset now, IReadOnlyList<TestOutcome> outcomes)
    {
        var facts = outcomes.GroupBy(o => o).OrderBy(g => g.Key)
            .Select(g => new HeadlineFact($"{g.Count()} {TestOutcomeDisplay.TallyLabel(g.Key)}",
                BridaVan.DesignSystem.StatusTones.TextClass(TestOutcomeDisplay.Tone(g.Key))))
            .ToList();
        facts.AddRange(ClockFacts(now));
        return facts;
    }

    /// <summary>Elapsed (or total) time, and while running the time left by the progress estimate.</summary>
    private IEnumerable<HeadlineFact> ClockFacts(DateTimeOffset now)
    {
        if (Clock.StartedAt is not { } started)
        {
            yield break;
        }

        var end = Clock.EndedAt ?? (Status is null ? null : now);
        if (end is { } until)
        {
            yield return new HeadlineFact(Elapsed(until - started));
        }

        if (Clock.EndedAt is null && Progress?.RemainingAt(now) is { } left)
        {
            yield return new HeadlineFact(EtaLabel.Format(left) + " left");
        }
    }

    /// <summary>"42s", "3m 07s", "1h 02m".</summary>
    private static string Elapsed(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}h {span.Minutes:00}m")
            : span.TotalMinutes >= 1
                ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalMinutes}m {span.Seconds:00}s")
                : string.Create(CultureInfo.InvariantCulture, $"{span.Seconds}s");
    }
}
