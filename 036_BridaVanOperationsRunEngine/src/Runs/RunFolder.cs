using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Reporting;

using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Persistence;



namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One timestamped run directory - files only, no .NET object is held. The summary report (durations) is preferred; without
/// it the run is rebuilt from each test's report (status only).
/// </summary>
public static partial class RunFolder
{
    public const string WorkspaceFolderName = "agent_workspace";

    public const string ConversationFileName = "conversation.json";

    public const string SummaryFileName = "summary_report.md";

    public const string ReportHtmlFileName = "report.html";

    public const string RunMetaFileName = "run_meta.json";

    /// <summary>How many leading lines of a per-test report hold its status - the header sits in the first few lines.</summary>
    private const int HeaderScanLines = 30;
    private const string StatusColumn = "status";
    private const string DurationColumn = "duration";

    private const int DateGroup = 1;
    private const int HourGroup = 2;
    private const int MinuteGroup = 3;
    private const int SecondGroup = 4;

    // Lower-cased header cells of the summary table mapped to the columns read; German headers ("Testfall", "Dauer") are accepted too.
    private static readonly Dictionary<string, string> ColumnAliases = new(StringComparer.Ordinal)
    {
        ["status"] = StatusColumn,
        [DurationColumn] = DurationColumn,
        ["dauer"] = DurationColumn,
        ["id"] = "id",
        ["test case id"] = "id",
        ["name"] = "name",
        ["test"] = "name",
        ["test case"] = "name",
        ["test case name"] = "name",
        ["testfall"] = "name",
    };

    /// <summary>
    /// Only the leading "yyyy-MM-dd_HH-mm-ss" part is matched, so the "-fff" milliseconds that
    /// NewWorkspace appends are ignored and parsed timestamps are whole seconds.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})_(\d{2})-(\d{2})-(\d{2})")]
    private static partial System.Text.RegularExpressions.Regex FolderTimestamp();

    /// <summary>
    /// Matches the bold Markdown label "**Status:**" in any letter case. A bare "WARN" is accepted
    /// here and becomes WARNING in NormalizeStatus.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\*\*Status:\*\*\s*(PASSED|FAILED|SKIPPED|WARN(?:ING)?|DISCARDED|DEPRECATED|BROKEN)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex StatusLine();

    /// <summary>
    /// The one place a workspace's name is composed. The stamp is local time to the millisecond, so stamps sort lexically.
    /// </summary>
    public static string NewWorkspace(string projectRoot, DateTimeOffset now) =>
        PersistenceLocations.Of(PersistenceScope.Project, projectRoot, now.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture));

    /// <summary>
    /// The run manifest. Null when the folder has none or it cannot be read.
    /// </summary>
    public static RunMeta? ReadRunMeta(string runDir)
    {
        string path = Path.Combine(runDir, RunMetaFileName);
        if (!File.Exists(path))
        {

            return null;

        }

        try
        {

            return JsonSerializer.Deserialize<RunMeta>(SharedFile.ReadAllText(path));

        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {

            return null;

        }

    }

    /// <summary>
    /// One test's cost - the figure the run manifest keeps for it and the one its report sidecar carries.
    /// </summary>
    public static TestCost CostOf(string runDir, string testName)
    {
        RunMeta? meta = ReadRunMeta(runDir);
        // Null when there is no manifest, it has no cost map, or the map has no entry for this
        // test.
        decimal? reported = meta?.TestCosts is { } costs && costs.TryGetValue(testName, out decimal cost) ? cost : null;
        return new(reported, ExecutionReportSidecar.TryRead(runDir, testName)?.Cost);

    }

    /// <summary>
    /// The sum of the costs the run's per-test report sidecars carry. A missing or unreadable sidecar counts as absent.
    /// Null when no sidecar carries a cost.
    /// </summary>
    public static decimal? ReportCosts(string runDir)
    {
        if (!Directory.Exists(runDir))
        {

            return null;

        }

        decimal? total = null;
        foreach (string testDir in Directory.EnumerateDirectories(runDir))
        {

            // The folder name is used as the test name. Folders without a sidecar or without a
            // cost add nothing.
            if (ExecutionReportSidecar.TryRead(runDir, Path.GetFileName(testDir)) is { Cost: { } cost })
            {

                // The total stays null until the first cost arrives, so "no costs" differs from a
                // real zero. For example, 0.50 and 1.25 give 1.75.
                total = (total ?? 0m) + cost;

            }

        }

        return total;

    }

    /// <summary>
    /// A run's total - the manifest's figure plus what its reports carry. Null when both are missing.
    /// </summary>
    public static decimal? TotalCost(string runDir, RunMeta? meta)
    {
        decimal? reports = ReportCosts(runDir);
        decimal? manifest = meta?.Usage?.TotalCost;
        // Each missing side counts as zero only when the other exists. For example, a manifest of
        // 2.00 with no report costs gives 2.00.
        return manifest is null && reports is null ? null : (manifest ?? 0m) + (reports ?? 0m);

    }

    /// <summary>Parses one run folder into its verdicts and totals - null when the folder is gone.</summary>
    public static RunStats? ParseRun(string runDir)
    {
        if (!Directory.Exists(runDir))
        {

            return null;

        }

        string folder = Path.GetFileName(runDir);
        DateTimeOffset? timestamp = ParseTimestamp(folder);
        string summaryPath = Path.Combine(runDir, SummaryFileName);
        string? summaryText = null;
        // summaryText is set only when the file exists and reading it succeeds. A summary that
        // exists but cannot be read falls back to per-test rows.
        bool fromSummary = File.Exists(summaryPath) && TryReadAllText(summaryPath, out summaryText);
        List<RunTestRow> rows = fromSummary ? ParseSummaryTable(summaryText!) : CollectPerTestRows(runDir);
        // A broken summary row without an execution time never ran - it counts as skipped.
        rows = fromSummary ? [.. rows.Select(NotRunAsSkipped)] : rows;
        return new RunStats(folder, runDir, timestamp, TestTally.Of(rows.Select(r => (r.Name, r.Status))), rows, fromSummary);

    }

    /// <summary>
    /// A broken row that never executed is no failure: it is read as skipped.
    /// </summary>
    private static RunTestRow NotRunAsSkipped(RunTestRow row) =>
        row.Status == "BROKEN" && !HasExecutionTime(row.Duration)
            ? row with { Status = "SKIPPED" }
            : row;

    /// <summary>The status a per-test report's header states - null when none is found in its first lines or the file cannot be read.</summary>
    public static string? ReadReportStatus(string reportPath)
    {
        try
        {

            using StreamReader reader = new(reportPath);
            for (int lineNo = 0; lineNo < HeaderScanLines; lineNo++)
            {

                string? line = reader.ReadLine();
                if (line is null)
                {

                    break;

                }

                Match match = StatusLine().Match(line);
                if (match.Success)
                {

                    // Group 1 is the status word alone, without the label.
                    return NormalizeStatus(match.Groups[1].Value);

                }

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

    /// <summary>
    /// Reads the rows of the summary report's table. A heading after the table ends it.
    /// </summary>
    internal static List<RunTestRow> ParseSummaryTable(string text)
    {
        List<RunTestRow> rows = [];
        Dictionary<string, int>? columns = null;
        foreach (string rawLine in text.Split('\n'))
        {

            string line = rawLine.Trim();
            // A heading ends the table only after a header row has been seen, so headings above
            // the table are passed over.
            if (columns is not null && line.StartsWith('#'))
            {

                break;

            }

            if (!line.StartsWith('|'))
            {

                continue;

            }

            // Leading and trailing pipes give empty first and last cells. "| a | b |" splits into
            // four cells, and lines with fewer than three cells are not table rows.
            string[] cells = [.. line.Split('|').Select(c => c.Trim())];
            if (cells.Length < 3)
            {

                continue;

            }

            // A header is any row with a cell equal to "status". A later header row replaces the
            // column map.
            if (IsHeaderRow(cells))
            {

                columns = ColumnMap(cells);

            }
            else if (!IsSeparatorRow(cells) && RowFrom(cells, columns) is { } row)
            {

                rows.Add(row);

            }

        }

        return rows;

    }

    private static bool IsHeaderRow(string[] cells) =>
        cells.Any(c => c.Equals(StatusColumn, StringComparison.OrdinalIgnoreCase));

    private static bool IsSeparatorRow(string[] cells) =>
        cells.Where(c => c.Length > 0).All(c => c.All(ch => ch is ' ' or '-' or ':'));

    private static Dictionary<string, int> ColumnMap(string[] cells)
    {
        Dictionary<string, int> map = [];
        for (int i = 0; i < cells.Length; i++)
        {

            // When two headers map to the same column, the rightmost one wins, e.g. "Test" and
            // "Test Case Name".
            if (ColumnAliases.TryGetValue(cells[i].ToLowerInvariant(), out string? column))
            {

                map[column] = i;

            }

        }

        return map;

    }

    private static RunTestRow? RowFrom(string[] cells, Dictionary<string, int>? colMap)
    {
        if (colMap is null || !colMap.TryGetValue(StatusColumn, out int statusIdx) || statusIdx >= cells.Length)
        {

            return null;

        }

        // A row whose status word is not recognised is dropped, not counted.
        string? status = NormalizeStatus(cells[statusIdx]);
        if (status is null)
        {

            return null;

        }

        // Without a name column, the name is the first non-empty cell other than status. It is ""
        // when there is none.
        return new RunTestRow(Cell("id"), Cell("name") ?? FirstContentCell(cells, statusIdx), status, Cell(DurationColumn));

        string? Cell(string key) =>
            colMap.TryGetValue(key, out int idx) && idx < cells.Length ? cells[idx] : null;

    }

    private static string FirstContentCell(string[] cells, int statusIdx)
    {
        // Starts at 1 to skip the empty cell before the leading pipe.
        for (int i = 1; i < cells.Length; i++)
        {

            if (i != statusIdx && cells[i].Length > 0)
            {

                return cells[i];

            }

        }

        return "";

    }

    /// <summary>
    /// Status of one test: its stored verdict first, otherwise the status line of its report.
    /// </summary>
    public static string? ReadTestStatus(string runDir, string testName)
    {
        // A stored verdict wins over the report's status line, even when both exist.
        if (TestResultStore.TryRead(runDir, testName) is { } manifest)
        {

            return TestResultStatus.Normalize(manifest.Status);

        }

        string reportPath = ExecutionReportSidecar.ReportPathFor(runDir, testName);
        if (!File.Exists(reportPath))
        {

            return null;

        }

        return ReadReportStatus(reportPath);

    }

    /// <summary>
    /// One row per test folder that reported a status - without a summary there is no duration.
    /// </summary>
    private static List<RunTestRow> CollectPerTestRows(string runDir)
    {
        List<RunTestRow> rows = [];
        // Sorted so the rows come in a stable order however the file system enumerates them.
        foreach (string testDir in Directory.EnumerateDirectories(runDir).OrderBy(d => d))
        {

            string id = Path.GetFileName(testDir);
            string? status = ReadTestStatus(runDir, id);

            // A folder that never reported is no row at all: a setup-only directory neither passed nor failed.
            if (status is not null)
            {

                rows.Add(new RunTestRow(id, id, status, null));

            }

        }

        return rows;

    }

    /// <summary>
    /// The status word of a written status title. A title containing "warn" reads as WARNING; a word that matches
    /// nothing gives null.
    /// </summary>
    private static string? NormalizeStatus(string raw)
    {
        string lowered = raw.Trim().ToLowerInvariant();
        // Order matters: "warn" is checked before "passed", so "Passed with warnings" is WARNING,
        // and "passed" is checked before "failed".
        if (lowered.Contains("warn", StringComparison.Ordinal))
        {

            return "WARNING";

        }

        if (lowered.Contains("passed", StringComparison.Ordinal))
        {

            return "PASSED";

        }

        if (lowered.Contains("failed", StringComparison.Ordinal))
        {

            return "FAILED";

        }

        if (lowered.Contains("broken", StringComparison.Ordinal))
        {

            return "BROKEN";

        }

        if (lowered.Contains("skipped", StringComparison.Ordinal))
        {

            return "SKIPPED";

        }

        if (lowered.Contains("discarded", StringComparison.Ordinal))
        {

            return "DISCARDED";

        }

        if (lowered.Contains("deprecated", StringComparison.Ordinal))
        {

            return "DEPRECATED";

        }

        return null;

    }

    /// <summary>A duration cell that carries a time - a blank or dash cell records none.</summary>
    internal static bool HasExecutionTime(string? duration)
    {
        if (duration is null)
        {

            return false;

        }

        string text = duration.Trim();
        // At least one digit is required. "12s" carries a time, while "n/a" or a dash does not.
        return text is not ("—" or "-" or "") && text.Any(char.IsDigit);

    }

    /// <summary>The run's timestamp folders parse to a local instant - null for any other folder.</summary>
    public static DateTimeOffset? ParseTimestamp(string folder)
    {
        Match m = FolderTimestamp().Match(folder);
        // NewWorkspace writes local time, so the stamp is read back as local. Names that match the
        // pattern but hold an impossible date or time give null.
        return !m.Success ? null
            : !DateTimeOffset.TryParse(
                $"{m.Groups[DateGroup].Value} {m.Groups[HourGroup].Value}:{m.Groups[MinuteGroup].Value}:{m.Groups[SecondGroup].Value}",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out DateTimeOffset parsed) ? null
            : parsed;

    }
}
