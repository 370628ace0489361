using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared.IO;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Loads the run folders under <c>agent_workspace/</c> and aggregates them into a
/// <see cref="ManagementReport"/>: per-test distinct aggregation, execution counts
/// (<see cref="TestTally"/>), the per-day pass/fail series and the request's filters.
/// </summary>
public static class ManagementReportBuilder
{
    /// <summary>All readable runs under a project root, oldest first. Unreadable run folders are skipped.</summary>
    public static IReadOnlyList<ManagementRunRecord> LoadRuns(string projectRoot)
    {
        var workspace = Path.Combine(projectRoot, "agent_workspace");
        // A project that has never run anything yields an empty list rather than an error.
        if (!Directory.Exists(workspace)) return Array.Empty<ManagementRunRecord>();
        var runs = new List<ManagementRunRecord>();
        // Temp paths are skipped so a folder still being written atomically is never read
        // half-done; ordinal ordering keeps the result stable across platforms.
        foreach (var dir in Directory.EnumerateDirectories(workspace)
                     .Where(d => !AtomicFile.IsTempPath(d))
                     .Order(StringComparer.Ordinal))
        {
            var run = Read(dir);
            if (run is not null) runs.Add(run);
        }
        return runs;
    }

    static ManagementRunRecord? Read(string runDir)
    {
        var stats = RunFolder.ParseRun(runDir);
        if (stats is null) return null;                   // nothing readable
        var meta = RunFolder.ReadRunMeta(runDir);
        // A run with no usable start time cannot be placed in any date range, so it is left out
        // entirely.
        if (StartOf(meta, stats) is not { } startedAt) return null;
        // A finalised run records when it ended; a run with neither an end nor a plan summary
        // is still in flight, and reporting it would double-count once it finishes.
        if (meta is { EndedAt: null } && !File.Exists(Path.Combine(runDir, "summary_report.md"))) return null;

        var tests = new List<ManagementRunTest>();
        // Setup and teardown rows are kept out of the test list; they surface only as phase
        // failures.
        tests.AddRange(stats.AllRows
            .Where(r => !TestTally.IsLifecycleName(r.Name))
            .Select(r => new ManagementRunTest(
                r.Name, r.Status, r.Duration,
                HasReport: File.Exists(ExecutionReportSidecar.ReportPathFor(runDir, r.Name)),
                CanHaveReport: ExecutionReportJob.CanCreate(runDir, r.Name))));
        return new ManagementRunRecord(
            stats.Folder, runDir, startedAt, TitleOf(meta, stats.Folder), meta?.Plan, DeviceOf(meta),
            tests.AsReadOnly())
        { PhaseFailures = PhaseFailuresOf(runDir, stats) };
    }

    /// <summary>
    /// Setup / teardown failures, read from the structured phase results rather than scraped
    /// from a console line. A harness that wrote an explanation into a message gets that
    /// explanation; one that got no further than the protocol status falls back to it.
    /// </summary>
    static List<ManagementPhaseFailure> PhaseFailuresOf(string runDir, RunStats stats) =>
        stats.AllRows
            .Where(r => TestTally.IsLifecycleName(r.Name) && TestResultStatus.IsFailure(r.Status))
            .Select(r => new ManagementPhaseFailure(
                r.Name,
                r.Name.EndsWith("_setup", StringComparison.Ordinal) ? "setup" : "teardown",
                r.Status,
                TestResultStore.TryReadPhase(runDir, r.Name)?.Reason is { Length: > 0 } message ? message : null))
            .ToList();

    /// <summary>
    /// When the run happened. The run's own clock, not the folder's — that is recreated from
    /// the apply/control date when the results are moved into it, so a week-old control
    /// batch would be dated the day it was moved. Falls back to the folder start for a run
    /// meta.json has since vanished from.
    /// </summary>
    static DateTimeOffset? StartOf(RunMeta? meta, RunStats stats) =>
        meta?.ExecutionStartedAt is { } started ? started
        : meta is not null && meta.StartedAt != default ? meta.StartedAt
        : stats.Timestamp;

    static string? DeviceOf(RunMeta? meta) => meta?.ProfileName ?? meta?.ProfileId;

    static string TitleOf(RunMeta? meta, string folder) =>
        meta?.Label ?? meta?.Plan
        ?? (meta?.Tests is { Count: > 0 } tests
            ? tests.Count == 1 ? tests[0] : $"{tests[0]} +{tests.Count - 1} more"
            : folder);

    /// <summary>
    /// Builds the report. <paramref name="runs"/> must be oldest first (as
    /// <see cref="LoadRuns"/> returns them); anything outside the request's range, plan,
    /// device or run filter is dropped.
    /// </summary>
    public static ManagementReport Build(
        string projectName,
        IEnumerable<ManagementRunRecord> runs,
        ManagementReportRequest request)
    {
        // Sorting again by start time, then folder, means the oldest-first order holds even if the
        // caller's sequence was not sorted, and ties between runs with the same start time always
        // break the same way.
        var inRange = runs
            .Where(r => InRange(r, request))
            .OrderBy(r => r.StartedAt)
            .ThenBy(r => r.Folder, StringComparer.Ordinal)
            .ToList();

        // Excluded runs still appear in the run table (flagged) but contribute nothing to tallies,
        // test rows, days or executions.
        var included = inRange.Where(r => !request.Excluded.Contains(r.Folder)).ToList();
        var plans = Distinct(included.Select(r => r.Plan));
        var devices = Distinct(included.Select(r => r.Device));
        var details = request.Details;

        var testRows = TestRows(included);

        // Phase failures are counted alongside tests, so a failed setup shows up in the totals
        // even when no test ran.
        var tally = TestTally.Of(included.SelectMany(TallyRows));

        var runRows = new List<ManagementRunRow>();
        // Built from inRange rather than included so the reader can see which runs were excluded.
        runRows.AddRange(inRange.Select(r => RunRow(r, request.Excluded.Contains(r.Folder))));
        IReadOnlyList<ManagementRunRow> runTable = runRows.AsReadOnly();

        var days = Days(included, request);
        var executions = new List<ManagementExecution>();
        // Only rows that both count toward the tally and are real executions are listed, so
        // lifecycle or not-run statuses never appear as individual executions.
        executions.AddRange(included.SelectMany(run => run.Tests
            .Where(test => TestTally.Counts(test.Name, test.Status)
                           && TestResultStatus.IsExecution(test.Status))
            .Select(test => new ManagementExecution(
                run.Folder, run.StartedAt, run.Title, test.Name, test.Status,
                test.Duration, test.HasReport, test.CanHaveReport))));
        IReadOnlyList<ManagementExecution> executionRows = executions.AsReadOnly();

        return new ManagementReport(
            SchemaVersion: 2,
            Kind: "management-report",
            Project: projectName,
            From: request.From,
            To: request.To,
            FirstRunAt: included.Count > 0 ? included[0].StartedAt : null,
            LastRunAt: included.Count > 0 ? included[^1].StartedAt : null,
            Plans: plans,
            Devices: devices,
            Details: details,
            Totals: tally,
            Tests: testRows,
            Runs: runTable,
            Days: days,
            Executions: executionRows,
            RunNameFilter: request.RunName is { Length: > 0 } name ? name : null);
    }

    /// <summary>Date, run name and filters are all ANDed, so one failure drops the run.</summary>
    static bool InRange(ManagementRunRecord run, ManagementReportRequest request)
    {
        // Dates compare in local time, so a run started just after midnight UTC may fall on the
        // previous or next local day.
        var date = DateOnly.FromDateTime(run.StartedAt.ToLocalTime().DateTime);
        if (date < request.From || date > request.To) return false;
        // An empty filter set means no filter; a run without a plan fails any non-empty plan
        // filter.
        if (request.Plans.Count > 0 && (run.Plan is null || !request.Plans.Contains(run.Plan))) return false;
        if (request.RunName is { Length: > 0 } name && !run.Title.Contains(name, StringComparison.OrdinalIgnoreCase))
            return false;
        // Same rule as plans: empty means all devices, and a run with no device never matches a
        // device filter.
        return request.Devices.Count == 0
               || (run.Device is not null && request.Devices.Contains(run.Device));
    }

    /// <summary>
    /// Nulls are dropped and the remaining values are deduplicated and sorted ordinally, so the
    /// report's plan and device lists are stable.
    /// </summary>
    static List<string> Distinct(IEnumerable<string?> values) =>
        values.OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

    /// <summary>One row per test name, over every included run containing it.</summary>
    static List<ManagementTestRow> TestRows(List<ManagementRunRecord> runs) =>
        runs.SelectMany(run => run.Tests.Select(test => (Run: run, Test: test)))
            .GroupBy(x => x.Test.Name, StringComparer.Ordinal)
            .Select(group =>
            {
                // Groups keep source order, and runs are sorted oldest first, so the last entry is
                // the most recent execution of that test.
                var latest = group.Last();
                return new ManagementTestRow(
                    group.Key,
                    group.Count(),
                    TestTally.Of(group.Select(x => x.Test.Status)),
                    latest.Test.Status,
                    latest.Run.StartedAt);
            })
            .OrderBy(row => row.Name, StringComparer.Ordinal)
            .ToList();

    static IEnumerable<(string Name, string Status)> TallyRows(ManagementRunRecord run) =>
        run.Tests.Select(t => (t.Name, t.Status))
            .Concat(run.PhaseFailures.Select(p => (p.Name, p.Status)));

    static ManagementRunRow RunRow(ManagementRunRecord run, bool excluded) =>
        new(run.Folder, run.StartedAt, run.Title, run.Plan, run.Device, TestTally.Of(TallyRows(run)), excluded)
        {
            PhaseFailures = run.PhaseFailures,
            NotRun = run.Tests.Count(t => t.Status is "SKIPPED" or "BLOCKED")
        };

    /// <summary>
    /// One point per calendar day between the report's From and To. Long ranges are
    /// capped at 365 days, measured back from To.
    /// </summary>
    static List<ManagementDay> Days(List<ManagementRunRecord> runs, ManagementReportRequest request)
    {
        // Grouped by the same local calendar day that InRange uses, so every included run lands on
        // a day inside the range.
        var byDay = runs
            .GroupBy(r => DateOnly.FromDateTime(r.StartedAt.ToLocalTime().DateTime))
            .ToDictionary(g => g.Key, g => TestTally.Of(g.SelectMany(TallyRows)));
        // A 400-day request, for example, becomes To minus 365 days through To: 366 points at
        // most.
        var start = request.To.DayNumber - request.From.DayNumber >= 366
            ? request.To.AddDays(-365) : request.From;
        var days = new List<ManagementDay>();
        for (var day = start; day <= request.To; day = day.AddDays(1))
        {
            // Days without runs still get a point, with zero total and zero passed, so the series
            // has no gaps.
            var tally = byDay.GetValueOrDefault(day);
            days.Add(new ManagementDay(day, tally?.Total ?? 0, tally?.Passed ?? 0));
        }
        return days;
    }
}
