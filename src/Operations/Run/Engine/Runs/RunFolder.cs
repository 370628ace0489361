using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine.Runs;

public static partial class RunFolder
{
    public const string WorkspaceFolderName = "agent_workspace";

    public const string ConversationFileName = "conversation.json";
    public const string SummaryFileName = "summary_report.md";
    public const string ReportHtmlFileName = "report.html";
    public const string RunMetaFileName = "run_meta.json";

    private const int HeaderScanLines = 30;

    private static readonly Dictionary<string, string> ColumnAliases = new(StringComparer.Ordinal)
    {
        ["status"] = "status",
        ["duration"] = "duration",
        ["dauer"] = "duration",
        ["id"] = "id",
        ["test case id"] = "id",
        ["name"] = "name",
        ["test"] = "name",
        ["test case"] = "name",
        ["test case name"] = "name",
        ["testfall"] = "name",
    };

    private const string TestHeading = "## ";
    private const string NoDetailsNote = "_No further details provided._";
    private const string StatusColumn = "status";
    private const string DurationColumn = "duration";

    private const int DateGroup = 1;
    private const int HourGroup = 2;
    private const int MinuteGroup = 3;
    private const int SecondGroup = 4;

    public static string NewWorkspace(string projectRoot, DateTimeOffset now)
    {
        // Milliseconds keep two runs started in the same second apart; the leading
        // "yyyy-MM-dd_HH-mm-ss" part is what FolderTimestamp parses back.
        var unique = now.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        return PersistenceLocations.Of(PersistenceScope.Run, projectRoot, unique);
    }

    public static TestCost CostOf(string runDir, string testName)
    {
        var costs = ReadRunMeta(runDir)?.TestCosts;
        // A test missing from the meta costs keeps a null run cost, not zero.
        decimal? run = costs is not null && costs.TryGetValue(testName, out var value) ? value : null;
        var report = ExecutionReportSidecar.TryRead(runDir, testName);
        return new TestCost(run, report?.Cost);
    }

    public static decimal? ReportCosts(string runDir)
    {
        if (!Directory.Exists(runDir)) return null;
        // Null means no report held a cost, which differs from a total of zero.
        decimal? total = null;
        foreach (var dir in Directory.EnumerateDirectories(runDir))
        {
            var report = ExecutionReportSidecar.TryRead(runDir, Path.GetFileName(dir));
            if (report?.Cost is { } cost)
                total = (total ?? 0m) + cost;
        }

        return total;
    }

    public static decimal? TotalCost(string runDir, RunMeta? meta)
    {
        var reports = ReportCosts(runDir);
        var run = meta?.Usage?.TotalCost;
        // Stays null only when neither source has a cost; otherwise a missing side counts as zero,
        // so meta 1.50 and reports 0.25 give 1.75.
        return run is null && reports is null ? null : (run ?? 0m) + (reports ?? 0m);
    }

    public static string? ReadTestStatus(string runDir, string testName)
    {
        var result = TestResultStore.TryRead(runDir, testName);
        // A stored result takes priority over the report's status line.
        if (result is not null) return TestResultStatus.Normalize(result.Status);

        var reportPath = ExecutionReportSidecar.ReportPathFor(runDir, testName);
        return File.Exists(reportPath) ? ReadReportStatus(reportPath) : null;
    }

    public static RunMeta? ReadRunMeta(string runDir)
    {
        var path = Path.Combine(runDir, RunMetaFileName);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<RunMeta>(SharedFile.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed meta file means no meta, so costs from it are left
            // out.
            return null;
        }
    }

    public static RunStats? ParseRun(string runDir)
    {
        if (!Directory.Exists(runDir)) return null;
        var folder = Path.GetFileName(runDir);
        var timestamp = ParseTimestamp(folder);

        string? summaryText = null;
        var summaryPath = Path.Combine(runDir, SummaryFileName);
        var hasSummary = File.Exists(summaryPath) && TryReadAllText(summaryPath, out summaryText);
        var rows = hasSummary
            ? ParseSummaryTable(summaryText!)
            : CollectPerTestRows(runDir);

        // Only summary rows are rewritten: a BROKEN test with no execution time in its duration
        // column counts as skipped, so tests that never ran are not reported as broken.
        if (hasSummary)
            rows = rows.Select(NotRunAsSkipped).ToList();

        return new RunStats(
            folder,
            runDir,
            timestamp,
            TestTally.Of(rows.Select(r => (r.Name, r.Status))),
            rows,
            hasSummary,
            hasSummary && !summaryText!.Contains("**Conclusive:**", StringComparison.Ordinal));
    }

    private static RunTestRow NotRunAsSkipped(RunTestRow row) =>
        row.Status == "BROKEN" && !HasExecutionTime(row.Duration)
            ? row with { Status = "SKIPPED" }
            : row;

    public static string? ReadReportStatus(string reportPath)
    {
        try
        {
            using var reader = new StreamReader(reportPath);
            // Only the first HeaderScanLines lines are searched, so a status line further down is
            // never found.
            for (var i = 0; i < HeaderScanLines; i++)
            {
                var line = reader.ReadLine();
                if (line is null) break;
                var m = StatusLine().Match(line);
                if (m.Success) return NormalizeStatus(m.Groups[1].Value);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    private static bool TryReadAllText(string path, out string? text)
    {
        try
        {
            text = SharedFile.ReadAllText(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            text = null;
            return false;
        }
    }

    internal static List<RunTestRow> ParseSummaryTable(string text)
    {
        var rows = new List<RunTestRow>();
        Dictionary<string, int>? columns = null;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Once a header row has been seen, the first markdown heading ends the table, so
            // tables in later sections never add rows.
            if (columns is not null && line.StartsWith('#')) break;
            if (!line.StartsWith('|')) continue;

            var cells = line.Split('|').Select(c => c.Trim()).ToArray();
            if (cells.Length < 3) continue;
            if (IsHeaderRow(cells))
            {
                columns = ColumnMap(cells);
                continue;
            }

            if (IsSeparatorRow(cells)) continue;
            var row = RowFrom(cells, columns);
            if (row is not null) rows.Add(row);
        }

        return WithNotes(rows, ParseSectionNotes(text));
    }

    private static List<RunTestRow> WithNotes(List<RunTestRow> rows, Dictionary<string, string> notes) =>
        rows.Select(r => notes.TryGetValue(r.Name, out var note) ? r with { Notes = note } : r).ToList();

    private static Dictionary<string, string> ParseSectionNotes(string text)
    {
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        string? name = null;
        var body = new List<string>();

        void Flush()
        {
            var content = string.Join('\n', body).Trim();
            // The first section with a given name wins; empty bodies and the placeholder note are
            // never stored.
            if (name is not null && content.Length > 0 && content != NoDetailsNote)
                notes.TryAdd(name, content);
            body.Clear();
        }

        // Notes are only read after the first table line, so headings above the table never become
        // test names.
        var pastTable = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (!pastTable)
            {
                pastTable = line.TrimStart().StartsWith('|');
                continue;
            }

            // A "## " heading starts a test's notes; a "# " heading closes the open section
            // without starting another.
            if (line.StartsWith(TestHeading, StringComparison.Ordinal) || line.StartsWith("# ", StringComparison.Ordinal))
            {
                Flush();
                name = line.StartsWith(TestHeading, StringComparison.Ordinal) ? line[TestHeading.Length..].Trim() : null;
            }
            else if (name is not null)
            {
                body.Add(line);
            }
        }

        Flush();
        return notes;
    }

    private static bool IsHeaderRow(string[] cells) =>
        cells.Any(c => c.Equals(StatusColumn, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Empty cells are ignored, so "|---|:--:|" counts as a separator row.
    /// </summary>
    private static bool IsSeparatorRow(string[] cells) =>
        cells.Where(c => c.Length > 0).All(c => c.All(ch => ch is '-' or ':' or ' '));

    private static Dictionary<string, int>? ColumnMap(string[] cells)
    {
        var map = new Dictionary<string, int>();
        for (var i = 0; i < cells.Length; i++)
        {
            // Header matching is case-insensitive; a later column with the same meaning replaces
            // the earlier index.
            if (ColumnAliases.TryGetValue(cells[i].ToLowerInvariant(), out var canonical))
                map[canonical] = i;
        }

        return map;
    }

    private static RunTestRow? RowFrom(string[] cells, Dictionary<string, int>? colMap)
    {
        // A row before any header, or one whose header lacks a status column, yields nothing; rows
        // with an unrecognised status are dropped as well.
        if (colMap is null || !colMap.TryGetValue(StatusColumn, out var statusIdx) || statusIdx >= cells.Length)
            return null;

        var status = NormalizeStatus(cells[statusIdx]);
        if (status is null) return null;

        return new RunTestRow(
            Cell("id"),
            Cell("name") ?? FirstContentCell(cells, statusIdx),
            status,
            Cell(DurationColumn));

        string? Cell(string key) => colMap.TryGetValue(key, out var i) && i < cells.Length ? cells[i] : null;
    }

    /// <summary>
    /// Index 0 is skipped because splitting "| a | b |" on '|' leaves an empty first cell.
    /// </summary>
    private static string FirstContentCell(string[] cells, int statusIdx)
    {
        for (var i = 1; i < cells.Length; i++)
            if (i != statusIdx && cells[i].Length > 0) return cells[i];
        return "";
    }

    private static List<RunTestRow> CollectPerTestRows(string runDir)
    {
        var rows = new List<RunTestRow>();
        // Sorted by path so the row order stays the same on each read.
        foreach (var dir in Directory.EnumerateDirectories(runDir).OrderBy(d => d))
        {
            var name = Path.GetFileName(dir);
            var status = ReadTestStatus(runDir, name);
            // The folder name serves as both id and name, and folders with no readable status are
            // left out.
            if (status is not null) rows.Add(new RunTestRow(name, name, status, null));
        }

        return rows;
    }

    private static string? NormalizeStatus(string raw) => TestResultStatus.FromText(raw);

    internal static bool HasExecutionTime(string? duration)
    {
        if (duration is null) return false;
        var value = duration.Trim();
        // Dash placeholders and text with no digit count as no execution time, so "—" or "n/a"
        // leave the test BROKEN.
        return value is not "" and not "—" and not "-"
            && value.Any(char.IsDigit);
    }

    public static DateTimeOffset? ParseTimestamp(string folder)
    {
        var m = FolderTimestamp().Match(folder);
        if (!m.Success) return null;
        // The folder name holds local time, so the result takes this machine's current offset; a
        // name such as "2024-01-02_03-04-05" becomes "2024-01-02 03:04:05".
        return DateTimeOffset.TryParse($"{m.Groups[DateGroup].Value} {m.Groups[HourGroup].Value}:{m.Groups[MinuteGroup].Value}:{m.Groups[SecondGroup].Value}",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dto)
            ? dto
            : null;
    }

    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})_(\d{2})-(\d{2})-(\d{2})")]
    private static partial Regex FolderTimestamp();

    [GeneratedRegex(@"\*\*Status:\*\*\s*(PASSED|FAILED|SKIPPED|WARN(?:ING)?|DISCARDED|DEPRECATED|BROKEN|UNCLEAR|BLOCKED)", RegexOptions.IgnoreCase)]
    private static partial Regex StatusLine();
}
