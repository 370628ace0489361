using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Builds the Markdown summary report as the run unfolds. Plain UTF-8.
/// Writes <c>{workspace}/summary_report.md</c>.
/// </summary>
public sealed partial class SummaryCollector
{
    // SummaryCollector's phase indexing (teardown kind, stale-teardown name) is the same domain the
    // TestTally classification owns; both reach these conventions through the TestTally surface so one
    // reader knows the lifecycle vocabulary.
    private const int SecondsPerMinute = 60;
    private const int SecondsPerHour = 3600;
    private readonly string workspace;
    private readonly object gate = new();
    /// <summary>
    /// Why the run ended; written as the note under the rows that never ran.
    /// </summary>
    private string? endReason;

    public const string StoppedReason = "the operator stopped the run";

    // Rows keyed by test name; a retry overwrites the same row in place.
    private readonly OrderedDictionary<string, Row> rows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> phaseStarts = new(StringComparer.Ordinal);
    private DateTimeOffset? firstPhaseStart;
    private DateTimeOffset? lastPhaseEnd;
    private bool stopped;

    private sealed class Row
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public string Status { get; set; } = "BLOCKED"; // until the test has actually run
        public TimeSpan? Duration { get; set; }
        public string Notes { get; set; } = "";

        public bool Reached { get; set; }

        /// <summary>True once the test's phase has begun.</summary>
        public bool Started { get; set; }

        /// <summary>True once the phase ran and ended as a failure.</summary>
        public bool Crashed { get; set; }
    }

    private const string TestKind = "test";

    private const string PhaseActFailed = "fail";
    static readonly (string status, string emoji, string label)[] StatusDisplay =
    [
        ("PASSED", "✅", "Passed"), ("FAILED", "❌", "Failed"), ("WARNING", "⚠\uFE0F", "Warning"),
        ("SKIPPED", "⏭\uFE0F", "Skipped"), ("UNCLEAR", "❔", "Unclear"), ("DISCARDED", "🗑\uFE0F", "Discarded"),
        ("DEPRECATED", "🚫", "Deprecated"), ("BROKEN", "💥", "Broken"), ("BLOCKED", "⛔", "Blocked")
    ];
    internal const string BlockedNote = "Not run: a setup it depends on failed.";
    internal const string SkippedNote = "Not run: a setup it depends on found what it prepares not available.";

    internal const string StoppedDuringNote = "The run was stopped during this test.";
    internal const string ConclusiveLabel = "**Conclusive:**";
    internal const string NoResultNote = "No result recorded";

    public SummaryCollector(string workspace)
    {
        this.workspace = workspace;
    }

    /// <summary>
    /// Records the tests of a run's plan as not-yet-run rows, in the order given
    /// - so the report lists every test that will run, even ones that never do.
    /// Idempotent per name: rows a phase already resolved are left untouched.
    /// </summary>
    public void Schedule(IEnumerable<string> testFiles)
    {
        lock (gate)
        {
            foreach (var file in testFiles)
                GetOrAddRow(TestName(file));
        }
    }

    #region Event feed

    /// <summary>
    /// A phase began running.
    /// </summary>
    public void OnPhase(string kind, string file)
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            firstPhaseStart ??= now;
            // Keyed by kind and file together, so a setup and a test from the same file keep
            // separate start times.
            phaseStarts[kind + "|" + file] = now;
            // Only tests get a row when their phase begins; setups and teardowns get one when they end.
            if (kind == TestKind)
                GetOrAddRow(TestName(file)).Started = true;
        }
    }

    /// <summary>
    /// A phase ended with the recorded status and duration. Returns the post-override status, so the
    /// display and the report can never disagree about what a phase ended as; null when the end maps to no row.
    /// </summary>
    public string? OnPhaseEnd(string kind, string file, string status, string? reason = null)
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            lastPhaseEnd = now;
            // The start is removed on end, so a second end for the same kind and file gets a null
            // duration instead of reusing the old start.
            TimeSpan? duration = phaseStarts.Remove(kind + "|" + file, out var started) ? now - started : null;

            switch (kind)
            {
                case TestKind:
                    return ResolveTest(file, status, reason, duration);
                case "setup":
                    return ResolveLifecycle(file, TestTally.SetupName, status, reason, "setup", duration);
                case "teardown":
                    return ResolveLifecycle(file, TestTally.TeardownName, status, reason, "teardown", duration);
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Setup/teardown ends provide the run-step row fallback and cross-check the sidecars. A phase that
    /// turned out intentional - a dependency-failure skip - is taken from its own file and keeps the
    /// status the run shows.
    /// </summary>
    private string ResolveLifecycle(
        string file, Func<string, string> rowName,
        string phaseEnd, string? reason, string phase, TimeSpan? duration)
    {
        // The lifecycle row is named after the test file's parent folder, not the file itself. Any
        // setup or teardown file in one folder shares that row.
        var folder = TestTree.SanitizeFilename(rowName(Path.GetFileName(Path.GetDirectoryName(file)!)));
        var recorded = TestResultStore.TryReadPhase(workspace, folder);
        var status = TestResultStatus.Normalize(recorded?.Status);
        // The recorded reason takes precedence. issues.md is read only when no reason was
        // recorded.
        var issues = recorded?.Reason ?? ReadIssues(folder);

        // A warning is inferred only when nothing was recorded yet issues.md has text. A recorded
        // PASSED with issues does not add a row.
        var rowStatus = LifecycleRowStatus(phaseEnd, status, recorded is null && issues.Length > 0);
        if (rowStatus is null)
            return "PASSED"; // nothing recorded: not a finding.

        var row = GetOrAddRow(folder);
        row.Reached = true;
        row.Status = rowStatus;
        row.Duration = duration;
        row.Notes = LifecycleNotes(issues, phaseEnd, reason, phase);
        return rowStatus;
    }

    private static string? LifecycleRowStatus(string phaseEnd, string? recorded, bool warnedWithoutResult)
    {
        // On a non-passing end, only a recorded failure status survives. Every other recorded
        // status, including none, becomes BROKEN.
        if (phaseEnd != "pass") // a recorded failure stands; anything else is broken
            return TestResultStatus.IsFailure(recorded) ? recorded : "BROKEN";
        if (recorded is "WARNING" or "SKIPPED")
            return recorded; // a recorded warning or intentional skip still means the phase passed
        return warnedWithoutResult ? "WARNING" : null;
    }

    private static string LifecycleNotes(string issues, string phaseEnd, string? reason, string phase)
    {
        // The failure line is prefixed only for an act failure that has a reason. Other ends keep
        // only the issues text.
        if (phaseEnd != PhaseActFailed || string.IsNullOrEmpty(reason))
            return issues;

        var failure = RunLogBuffer.PhaseFailure(phase, reason);
        return issues.Length > 0 ? failure + " " + issues : failure;
    }

    /// <summary>Notes that the operator stopped the run.</summary>
    public void NoteStopped()
        => NoteEnd(RunEnd.Canceled);

    /// <summary>
    /// Why the run stopped, except when it finished: note the reason on the not-run rows, and whether
    /// the run was an operator stop - the one error it owns without its being a failure.
    /// </summary>
    public void NoteEnd(RunEnd end)
    {
        // Any other end value, including a finished run, clears the reason, so not-run rows fall
        // back to "the run ended".
        var reason = end switch
        {
            RunEnd.Canceled => StoppedReason,
            RunEnd.SetupFailed => "the run could not be prepared",
            RunEnd.PlanFailed => "the test plan could not be read",
            RunEnd.ModelFailed => "the model could not be set up",
            RunEnd.ExtendingFailed => "the Extending settings could not be loaded",
            RunEnd.DeviceFailed => "the device was not ready",
            RunEnd.RunFailed => "the run failed",
            _ => null,
        };

        lock (gate)
        {
            endReason = reason;
            // Only a cancel counts as stopped. A later NoteEnd overwrites both the reason and the
            // flag.
            stopped = end == RunEnd.Canceled;
        }
    }

    private string NotRunNote(Row row)
    {
        if (row.Started)
            return stopped ? StoppedDuringNote : "The run ended during this test.";

        return "Not run: " + NotRunReason() + " before this test.";
    }

    private string NotRunReason()
        => rows.Values.FirstOrDefault(r => r.Crashed && !TestTally.IsLifecycleName(r.Name))?.Name is { } failed
            ? $"`{failed}` broke the run"
            : endReason ?? "the run ended";

    /// <summary>The chat notice saying the tests that never ran and why, or null when every test ran.</summary>
    public string? NotRunNotice()
    {
        lock (gate)
        {
            // Rows never reached are listed in schedule order. Setup and teardown rows are left
            // out of the notice.
            var missing = rows.Values.Where(row => !row.Reached && !TestTally.IsLifecycleName(row.Name)).Select(row => row.Name).ToList();
            if (missing.Count == 0)
                return null;

            var noun = missing.Count == 1 ? "1 test" : $"{missing.Count} tests";
            return $"{noun} did not run, because {NotRunReason()}: {string.Join(", ", missing)}.";
        }
    }

    #endregion

    #region Output

    /// <summary>Writes the report. Returns the written file's path, or null when there is no run data.</summary>
    public string? Write()
    {
        lock (gate)
        {
            if (rows.Count == 0) return null; // no run data.

            // Rows the run ended before (operator stop, setup failure) describe themselves.
            foreach (var row in rows.Values.Where(r => !r.Reached))
                row.Notes = NotRunNote(row);

            var sb = new StringBuilder();
            sb.AppendLine("# Summary Report");
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"**Date:** {RunDate():yyyy-MM-dd}");
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"**Total:** {rows.Count} Test Cases");
            // Rows are counted in insertion order, so the tally and the table see the same rows.
            sb.AppendLine("- " + Rates(TestTally.Of(rows.Values.Select(r => (r.Name, r.Status)))));

            foreach (var (status, emoji, label) in StatusDisplay)
            {
                var n = rows.Values.Count(r => r.Status == status);
                if (n > 0) sb.AppendLine(CultureInfo.InvariantCulture, $"- **{emoji} {label}:** {n}");
            }

            // Duration = the consolidated run's wall time: first phase start to last phase end.
            if (firstPhaseStart is { } firstStart && lastPhaseEnd is { } lastEnd && lastEnd > firstStart)
                sb.AppendLine(CultureInfo.InvariantCulture, $"- **⏱\uFE0F Duration:** {FormatClock(lastEnd - firstStart)}");

            sb.AppendLine();
            sb.AppendLine("| Test Case ID | Test Case Name | Status | Duration |");
            sb.AppendLine("| --- | --- | --- | --- |");
            foreach (var row in rows.Values)
            {
                var duration = row.Duration is { } d ? FormatClock(d) : "—";
                sb.AppendLine(CultureInfo.InvariantCulture, $"| {Cell(row.Id)} | {Cell(row.Name)} | {Display(row.Status)} | {duration} |");
            }

            AppendSection(sb, "⚠\uFE0F Warnings", "WARNING");
            AppendSection(sb, "❌ Fails", "FAILED");
            AppendSection(sb, "❔ Unclear", "UNCLEAR");
            AppendSection(sb, "💥 Broken", "BROKEN");
            AppendSection(sb, "⛔ Blocked", "BLOCKED");
            AppendSection(sb, "⏭\uFE0F Skipped", "SKIPPED");

            Directory.CreateDirectory(workspace);
            var path = Path.Combine(workspace, "summary_report.md");
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }

    /// <summary>The run's pass and conclusiveness rates - the same reading the report header carries.</summary>
    internal static string Rates(TestTally tally)
        => $"**Pass rate:** {TestOutcomes.PassRateText(tally)} · " +
           $"{ConclusiveLabel} {TestOutcomes.ConclusiveText(tally)}";

    /// <summary>
    /// The run's live result statistics, computed the way the summary report computes them - the very
    /// same rows - without touching the report file.
    /// </summary>
    public TestTally ComputeStats()
    {
        lock (gate)
            return TestTally.Of(rows.Values.Select(r => (r.Name, r.Status)));
    }

    /// <summary>
    /// A snapshot of the report's rows - the same per-test view the chat notice lists, richer than
    /// ComputeStats' tallies.
    /// </summary>
    public IReadOnlyList<SummaryRow> Rows()
    {
        lock (gate)
        {
            var all = new List<SummaryRow>();
            // Unreached rows get their not-run note computed here without mutating the row. Write
            // is what persists it.
            all.AddRange(rows.Values.Select(r => new SummaryRow(r.Id, r.Name, r.Status, r.Duration, r.Reached ? r.Notes : NotRunNote(r))));
            return all.AsReadOnly();
        }
    }

    private void AppendSection(StringBuilder sb, string title, string status)
    {
        var matching = rows.Values.Where(r => r.Status == status).ToList();
        if (matching.Count == 0) return;
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"# {title}");
        foreach (var row in matching)
        {
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"## {row.Name}");
            sb.AppendLine(row.Notes.Length > 0 ? row.Notes : "_No further details provided._");
        }
    }

    #endregion

    #region Helpers

    private Row GetOrAddRow(string name)
    {
        // Ordinal lookup means names that differ only by case get separate rows. An existing row
        // keeps its insertion position.
        if (rows.TryGetValue(name, out var existing)) return existing;
        var r = new Row { Id = name, Name = name };
        rows.Add(name, r);
        return r;
    }

    private static string TestName(string testFile)
        => TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(testFile));

    private string ResolveTest(string file, string status, string? reason, TimeSpan? duration)
    {
        var row = GetOrAddRow(TestName(file));
        row.Reached = true;

        // The run resolved this row without reaching the test itself: it kept the result an
        // earlier phase already settled, or it never got that far. Its sidecar is not this test's.
        if (status is "blocked" or "skipped")
        {
            var noResult = status == "blocked";
            row.Status = noResult ? "BLOCKED" : "SKIPPED";
            row.Duration = null;
            row.Notes = noResult
                ? BlockedNote
                : reason ?? SkippedNote;
            return row.Status;
        }

        var verdict = TestResultStore.TryRead(workspace, row.Name);

        row.Duration = duration;
        // Crashed tracks only the act-failed end. It feeds the not-run reason, not the row status.
        row.Crashed = status == PhaseActFailed;

        // Map the recorded status onto row/section names; no recorded result maps to BROKEN.
        row.Status = TestResultStatus.Normalize(verdict?.Status) ?? "BROKEN";

        row.Notes = verdict?.Reason ?? NoResultNote;
        return row.Status;
    }

    #endregion

    #region Pure helpers

    /// <summary>Matches the leading <c>yyyy-MM-dd_HH-mm-ss</c> folder-name timestamp.</summary>
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})_\d{2}-\d{2}-\d{2}")]
    private static partial Regex FolderTimestamp();

    private string ReadIssues(string setupName)
    {
        try
        {
            var p = Path.Combine(workspace, setupName, "issues.md");
            return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
        }
        catch (IOException) { return ""; }             // disk/IO errors: degrade.
        catch (UnauthorizedAccessException) { return ""; }
    }

    private static string Display(string status)
    {
        foreach (var (s, e, l) in StatusDisplay)
            if (s == status) return e + " " + l;
        return status;
    }

    /// <summary>
    /// The run's date from the timestamp its workspace folder name starts with (<c>yyyy-MM-dd_HH-mm-ss</c>);
    /// UTC today when the name carries no timestamp.
    /// </summary>
    private DateTime RunDate()
    {
        var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(workspace));
        var m = FolderTimestamp().Match(folder);
        // Only the date part is parsed. The time in the folder name is ignored, and an invalid
        // date such as month 13 falls back to UTC today.
        return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day)
            ? day
            : DateTimeOffset.UtcNow.Date;
    }

    private static string FormatClock(TimeSpan duration)
    {
        // Negative spans clamp to zero and fractions are truncated. Hours are not wrapped at 24,
        // so 90061 seconds prints as "25:01:01".
        long secs = (long)Math.Max(0, duration.TotalSeconds);
        return $"{secs / SecondsPerHour:00}:{(secs % SecondsPerHour) / SecondsPerMinute:00}:{secs % SecondsPerMinute:00}";
    }

    // Upper bound that keeps the per-part accumulation below from overflowing TimeSpan.MaxValue.
    private static readonly long MaxDurationSeconds = (long)TimeSpan.MaxValue.TotalSeconds;

    /// <summary>
    /// A report's <c>Duration</c> cell back into the time it shows: <c>HH:mm:ss</c>,
    /// or run-unit tokens like <c>2m13s</c> or <c>5m</c>. Null for an unphased
    /// row's <c>—</c>, an empty cell, or one with nothing digit-led in it.
    /// </summary>
    public static TimeSpan? ParseDuration(string? cell)
    {
        // Require an actual time, not just any text: the report's unphased "—" and a junk cell both
        // carry no digit.
        if (cell is null || !cell.Any(char.IsDigit)) return null;
        string text = cell.Trim();
        // Any colon selects the clock form. "2m:13" therefore fails rather than being read as
        // units.
        return text.Contains(':') ? ParseClock(text) : ParseUnits(text);
    }

    private static TimeSpan? ParseClock(string text)
    {
        long total = 0;
        foreach (var part in text.Split(':'))
        {
            if (!long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                return null;
            // Refuses any step that would push the running total past what TimeSpan can hold.
            // Checking before the multiply keeps total * 60 + value from overflowing long. Each
            // part moves the total up one base-60 place, so "1:02:03" gives 1*3600 + 2*60 + 3 =
            // 3723 seconds.
            if (total > (MaxDurationSeconds - value) / 60) return null;
            total = total * 60 + value;
        }
        return TimeSpan.FromSeconds(total);
    }

    private static TimeSpan? ParseUnits(string text)
    {
        long total = 0;
        var digits = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsDigit(ch)) digits.Append(ch);
            else if (digits.Length > 0 && UnitSeconds(ch) is { } unit)
            {
                if (AddUnits(total, digits.ToString(), unit) is not { } grown) return null;
                total = grown;
                digits.Clear();
            }
        }
        // A leftover number with no unit is taken as seconds.
        return digits.Length == 0
            ? TimeSpan.FromSeconds(total)
            : AddUnits(total, digits.ToString(), 1) is { } last ? TimeSpan.FromSeconds(last) : null;
    }

    /// <summary>
    /// Null for an unparsable digit run or a product that would pass MaxDurationSeconds. The bound
    /// is checked by division before the multiply, so value * unit never overflows.
    /// </summary>
    private static long? AddUnits(long total, string digits, long unit)
        => !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
           value > (MaxDurationSeconds - total) / unit
            ? null
            : total + value * unit;

    private static long? UnitSeconds(char unit) => unit switch
    {
        'h' => 3600,
        'm' => 60,
        's' => 1,
        _ => null,
    };

    #endregion

    /// <summary>
    /// Escaping pipes and folding line breaks keeps a name from splitting or ending the Markdown
    /// table row.
    /// </summary>
    private static string Cell(string? text) => (text ?? "").Replace("|", "\\|").ReplaceLineEndings(" ").Trim();
}
