using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine;

public sealed partial class SummaryCollector
{
    private const string Passed = "PASSED";
    private const string Failed = "FAILED";
    private const string Warning = "WARNING";
    private const string Broken = "BROKEN";
    private const string PhaseActFailed = "fail";
    private const int SecondsPerMinute = 60;
    private const int SecondsPerHour = 3600;

    // Display order of the report: the positive verdicts first, then the rest.
    private static readonly (string Status, string Icon, string Label)[] StatusDisplay =
    [
        ("PASSED", "✅", "Passed"),
        (Failed, "❌", "Failed"),
        (Warning, "⚠️", "Warning"),
        ("SKIPPED", "⏭️", "Skipped"),
        ("DISCARDED", "🗑️", "Discarded"),
        ("DEPRECATED", "🚫", "Deprecated"),
        (Broken, "💥", "Broken"),
    ];

    internal const string BlockedNote = "Not run: a setup it depends on failed.";
    internal const string NoResultNote = "No result recorded";

    private readonly string _workspace;
    /// <summary>
    /// Guards every mutable field. The public methods take it, and the private helpers assume it is
    /// held.
    /// </summary>
    private readonly object _gate = new();

    // One row per scheduled test, in schedule order. A setup or teardown gets a
    // row of its own only when it does not pass clean.
    private readonly OrderedDictionary<string, Row> _rows = new(StringComparer.Ordinal);

    // "kind|file" -> when that phase started; removed again when the phase ends.
    private readonly Dictionary<string, DateTimeOffset> _phaseStarts = new(StringComparer.Ordinal);

    private DateTimeOffset? _firstPhaseStart;
    private DateTimeOffset? _lastPhaseEnd;

    public SummaryCollector(string workspace) => _workspace = workspace;

    /// <summary>
    /// Seeds the report with a row per scheduled test, so the rows keep
    /// schedule order while tests finish out of order.
    /// </summary>
    public void Schedule(IEnumerable<string> testFiles)
    {
        lock (_gate)
        {
            foreach (var testFile in testFiles)
                GetOrAddRow(TestName(testFile));
        }
    }

    public void OnPhase(string kind, string file)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            _firstPhaseStart ??= now;
            // A second start of the same kind and file before its end replaces the earlier start.
            _phaseStarts[kind + "|" + file] = now;
        }
    }

    /// <summary>
    /// Folds a finished phase's verdict into its row. Returns the row status,
    /// or null for an unknown phase kind.
    /// </summary>
    public string? OnPhaseEnd(string kind, string file, string status, string? reason = null)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            _lastPhaseEnd = now;
            // The start is removed so the dictionary only holds open phases. An end with no
            // matching start, or a second end, gets a null duration.
            TimeSpan? duration = _phaseStarts.Remove(kind + "|" + file, out var started) ? now - started : null;

            return kind switch
            {
                "test" => ResolveTest(file, status, duration),
                "setup" => ResolveLifecycle(file, TestTally.SetupName, ("setup", status, reason), duration),
                "teardown" => ResolveLifecycle(file, TestTally.TeardownName, ("teardown", status, reason), duration),
                _ => null,
            };
        }
    }

    private string ResolveTest(string file, string status, TimeSpan? duration)
    {
        var name = TestName(file);
        var row = GetOrAddRow(name);
        row.Reached = true;

        // A blocked test never ran. Its verdict file is not read, and any earlier duration is
        // cleared.
        if (status == "blocked")
        {
            row.Status = "SKIPPED";
            row.Duration = null;
            row.Notes = BlockedNote;
            return row.Status;
        }

        var verdict = TestResultStore.TryRead(_workspace, name);
        row.Duration = duration;
        // An act failure makes the test Broken whatever verdict it recorded. Otherwise the
        // recorded verdict counts, and a missing or unrecognised one is also Broken.
        row.Status = status == PhaseActFailed ? Broken : TestResultStatus.Normalize(verdict?.Status) ?? Broken;
        row.Notes = verdict?.Reason ?? NoResultNote;
        return row.Status;
    }

    private string? ResolveLifecycle(
        string file,
        Func<string, string> rowName,
        (string Phase, string Status, string? Reason) end,
        TimeSpan? duration)
    {
        // The row name comes from the folder that holds the phase file, not from the file itself.
        // All setups in one folder therefore share one row.
        var setupName = TestTree.SanitizeFilename(rowName(Path.GetFileName(Path.GetDirectoryName(file)!)));
        var phase = TestResultStore.TryReadPhase(_workspace, setupName);
        var verdict = TestResultStatus.Normalize(phase?.Status);
        // A recorded phase reason wins. issues.md is read only when there is no record, or the
        // record has no reason.
        var issues = phase?.Reason ?? ReadIssues(setupName);
        // The issues count as a warning only when no phase record exists. A record that passes
        // with a null reason stays clean.
        var failed = LifecycleRowStatus(end.Status, verdict, phase == null && issues.Length > 0);
        // A clean pass creates no row, so passing setups and teardowns never appear in the report
        // or its counts.
        if (failed == null)
            return Passed;

        // A lifecycle phase gets a row of its own only when it did not pass clean.
        var row = GetOrAddRow(setupName);
        row.Reached = true;
        row.Status = failed;
        row.Duration = duration;
        row.Notes = LifecycleNotes(issues, end);
        return failed;
    }

    /// <summary>
    /// The row's notes: the phase's own failure story first, then the recorded issues.
    /// </summary>
    private static string LifecycleNotes(string issues, (string Phase, string Status, string? Reason) end)
    {
        // A failure story is added only when the phase act itself failed and gave a non-empty
        // reason.
        if (end.Status != PhaseActFailed || !(end.Reason is { Length: > 0 } text))
            return issues;
        var failure = ConversationBuffer.PhaseFailure(end.Phase, text);
        return issues.Length > 0 ? failure + " " + issues : failure;
    }

    /// <summary>
    /// States why the still-empty rows never ran: the first test that broke the
    /// run, or the run's end when none did. A broken lifecycle phase is never
    /// the answer.
    /// </summary>
    private string NotRunNote()
    {
        // The search runs in row order, so the earliest broken test in the schedule is named, not
        // the first to finish.
        var breaker = _rows.Values
            .FirstOrDefault(r => r.Reached && r.Status == Broken && !TestTally.IsLifecycleName(r.Name));
        return breaker != null
            ? $"Not run: `{breaker.Name}` broke the run before this test."
            : "Not run: the run ended before this test.";
    }

    /// <summary>Writes summary_report.md; null when nothing was scheduled.</summary>
    public string? Write()
    {
        lock (_gate)
        {
            if (_rows.Count == 0)
                return null;

            // A test left unrecorded is one the run never reached; the reason is
            // only known here.
            var notRun = NotRunNote();
            // Write overwrites the notes of unreached rows. Rows computes the same note without
            // storing it.
            foreach (var row in _rows.Values.Where(r => !r.Reached))
                row.Notes = notRun;

            var sb = new StringBuilder();
            sb.AppendLine("# Summary Report");
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"**Date:** {RunDate():yyyy-MM-dd}");
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"**Total:** {_rows.Count} Test Cases");
            foreach (var (status, icon, label) in StatusDisplay)
            {
                // A status missing from StatusDisplay counts toward Total but gets no line of its
                // own. Display then shows it raw.
                var count = _rows.Values.Count(r => r.Status == status);
                if (count > 0)
                    sb.AppendLine(CultureInfo.InvariantCulture, $"- **{icon} {label}:** {count}");
            }
            // The duration runs from the first phase start to the last phase end, including idle
            // gaps. It is omitted unless both exist and the end is later.
            if (_firstPhaseStart is { } start && _lastPhaseEnd is { } end && end > start)
                sb.AppendLine(CultureInfo.InvariantCulture, $"- **⏱️ Duration:** {FormatClock(end - start)}");
            sb.AppendLine();

            sb.AppendLine("| Test Case ID | Test Case Name | Status | Duration |");
            sb.AppendLine("| --- | --- | --- | --- |");
            foreach (var row in _rows.Values)
            {
                var duration = row.Duration is { } d ? FormatClock(d) : "—";
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"| {Cell(row.Id)} | {Cell(row.Name)} | {Display(row.Status)} | {duration} |");
            }

            AppendSection(sb, "⚠️ Warnings", Warning);
            AppendSection(sb, "❌ Fails", Failed);
            AppendSection(sb, "💥 Broken", Broken);
            AppendSection(sb, "⏭️ Skipped", "SKIPPED");

            // The workspace may not exist yet. An earlier report at the same path is replaced.
            Directory.CreateDirectory(_workspace);
            var path = Path.Combine(_workspace, "summary_report.md");
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }

    public TestTally ComputeStats()
    {
        lock (_gate)
            return TestTally.Of(_rows.Values.Select(r => (r.Name, r.Status)));
    }

    /// <summary>One row per test, with the reason for those that never ran.</summary>
    public IReadOnlyList<SummaryRow> Rows()
    {
        lock (_gate)
        {
            var notRun = NotRunNote();
            var list = new List<SummaryRow>();
            list.AddRange(_rows.Values.Select(r => new SummaryRow(
                r.Id, r.Name, r.Status, r.Duration, r.Reached ? r.Notes : notRun)));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// The selected tests for which nothing was ever reported; lifecycle rows
    /// are not counted.
    /// </summary>
    public int CountNotExecuted()
    {
        lock (_gate)
            return _rows.Values.Count(row => !row.Reached && !TestTally.IsLifecycleName(row.Name));
    }

    private void AppendSection(StringBuilder sb, string title, string status)
    {
        var rows = _rows.Values.Where(r => r.Status == status).ToList();
        if (rows.Count == 0)
            return;
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"# {title}");
        foreach (var row in rows)
        {
            sb.AppendLine();
            sb.AppendLine(CultureInfo.InvariantCulture, $"## {row.Name}");
            // An empty note gets a placeholder, so a section heading is never followed by nothing.
            sb.AppendLine(row.Notes.Length > 0 ? row.Notes : "_No further details provided._");
        }
    }

    private Row GetOrAddRow(string name)
    {
        // The first insert wins. Duplicate scheduled files collapse into one row, and a lifecycle
        // name equal to a test name shares that test's row.
        if (_rows.TryGetValue(name, out var existing))
            return existing;
        var row = new Row { Id = name, Name = name };
        _rows.Add(name, row);
        return row;
    }

    private static string TestName(string testFile) =>
        TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(testFile));

    /// <summary>
    /// The row a lifecycle phase ends on, or null when it passed clean. A phase
    /// that did not pass keeps its recorded failure, else it is broken; a pass
    /// becomes a warning when one was recorded or it left issues behind.
    /// </summary>
    private static string? LifecycleRowStatus(string phaseEnd, string? recorded, bool warnedWithoutResult)
    {
        // A phase that did not pass keeps its recorded status only if that status is a failure.
        // Anything else, including no record, becomes Broken.
        if (phaseEnd != "pass")
            return TestResultStatus.IsFailure(recorded) ? recorded : Broken;
        return recorded == Warning || warnedWithoutResult ? Warning : null;
    }

    /// <summary>
    /// issues.md is the remaining proof when no phase verdict can be read.
    /// Absence or a failed read yields no issues.
    /// </summary>
    private string ReadIssues(string setupName)
    {
        try
        {
            var path = Path.Combine(_workspace, setupName, "issues.md");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (IOException)                  { return ""; }
        catch (UnauthorizedAccessException)  { return ""; }
    }

    private static string Display(string status)
    {
        foreach (var (key, icon, label) in StatusDisplay)
            if (key == status)
                return $"{icon} {label}";
        return status;
    }

    private DateTime RunDate()
    {
        // The trailing separator is trimmed so the folder name is not empty. A name that starts
        // with a date and time stamp gives its date; otherwise today's UTC date is used.
        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(_workspace));
        var m = FolderTimestamp().Match(folderName);
        return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateTimeOffset.UtcNow.Date;
    }

    private static string FormatClock(TimeSpan duration)
    {
        // Fractions are truncated and negatives clamp to zero. Hours do not wrap at 24: 90061 s
        // gives "25:01:01".
        var total = Math.Max(0, (long)duration.TotalSeconds);
        return string.Format(CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00}", total / SecondsPerHour, total % SecondsPerHour / SecondsPerMinute, total % SecondsPerMinute);
    }

    /// <summary>
    /// Parses a Duration cell into a span: HH:MM:SS, a unit form ("1h 5m", "12s"),
    /// or a bare number of seconds. A colon selects the clock form. Null when the
    /// cell has no duration in it.
    /// </summary>
    public static TimeSpan? ParseDuration(string? cell)
    {
        // Cells without digits, such as the "—" written for a missing duration, yield null.
        if (cell == null || !cell.Any(char.IsDigit))
            return null;
        var trimmed = cell.Trim();
        return trimmed.Contains(':')
            ? ParseClock(trimmed)
            : ParseUnits(trimmed);
    }

    // Each part is checked before the total grows, so an oversized field yields
    // null instead of overflowing.
    private static TimeSpan? ParseClock(string s)
    {
        long total = 0;
        foreach (var part in s.Split(':'))
        {
            // This is the rearranged form of total * 60 + value <= MaxDurationSeconds, so the
            // check itself cannot overflow. NumberStyles.None rejects signs and spaces, so an
            // empty or padded part yields null.
            if (!long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || total > (MaxDurationSeconds - value) / SecondsPerMinute)
            {
                return null;
            }
            // Each part is base 60: "01:02:03" is (1 * 60 + 2) * 60 + 3 = 3723 s.
            total = total * SecondsPerMinute + value;
        }
        return TimeSpan.FromSeconds(total);
    }

    private static TimeSpan? ParseUnits(string s)
    {
        // Walk the digit runs: each is closed by the unit of the value it belongs
        // to, so "1h 5m" is 3600 + 300 and a trailing digit run with no unit
        // counts as whole seconds.
        long total = 0;
        var digits = new StringBuilder();
        foreach (var c in s)
        {
            if (char.IsDigit(c))
            {
                digits.Append(c);
                continue;
            }
            if (digits.Length == 0)
                continue; // whitespace or a letter with no digits before it
            var unit = UnitSeconds(c);
            if (unit is not { } perUnit)
                continue;
            if (AddUnits(total, digits.ToString(), perUnit) is not { } added)
                return null;
            total = added;
            digits.Clear();
        }
        if (digits.Length == 0)
            return TimeSpan.FromSeconds(total);
        // A trailing bare run counts as seconds: "1m 30" is 60 + 30 = 90.
        return AddUnits(total, digits.ToString(), 1) is { } withRest ? TimeSpan.FromSeconds(withRest) : null;
    }

    /// <summary>
    /// Adds <paramref name="digits"/> time units of <paramref name="unit"/> seconds
    /// to <paramref name="total"/>, the checked way: a digit run that does not fit
    /// a long or overflows the tally is not a duration.
    /// </summary>
    private static long? AddUnits(long total, string digits, long unit)
    {
        // This is the rearranged form of total + value * unit <= MaxDurationSeconds, checked
        // before the multiplication can overflow.
        if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value > (MaxDurationSeconds - total) / unit)
        {
            return null;
        }
        return total + value * unit;
    }

    private static long? UnitSeconds(char unit) => unit switch
    {
        'h' => SecondsPerHour,
        'm' => SecondsPerMinute,
        's' => 1,
        _ => null,
    };

    // TimeSpan.FromSeconds cannot take a value outside this range; anything
    // beyond it is not a readable duration.
    private static readonly long MaxDurationSeconds = (long)TimeSpan.MaxValue.TotalSeconds;

    /// <summary>
    /// A raw pipe would split the cell, and a line break would end the table row.
    /// </summary>
    private static string Cell(string text) =>
        (text ?? "").Replace("|", "\\|").ReplaceLineEndings(" ").Trim();

    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})_\d{2}-\d{2}-\d{2}")]
    private static partial Regex FolderTimestamp();

    private sealed class Row
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Unreached rows count as skipped in the totals until a phase reports.
        /// </summary>
        public string Status { get; set; } = "SKIPPED"; // before any phase reports
        public TimeSpan? Duration { get; set; }
        public string Notes { get; set; } = "";

        /// <summary>
        /// True once a phase actually reported in. A row still unreached at the end
        /// is one the run never recorded, so the report states the reason rather
        /// than leaving it blank.
        /// </summary>
        public bool Reached { get; set; }
    }
}
