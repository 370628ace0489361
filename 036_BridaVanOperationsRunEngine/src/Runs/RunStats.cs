using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// One parsed run: its rows, their tally and the lookups a test folder's status is answered from.
/// </summary>
public sealed record RunStats(
    string Folder,
    string FullPath,
    DateTimeOffset? Timestamp,
    TestTally Tally,
    IReadOnlyList<RunTestRow> AllRows,
    bool FromSummaryReport)
{
    private const int PercentScale = 100;

    /// <summary>The rows the tally counts.</summary>
    public IReadOnlyList<RunTestRow> Rows { get; } = [.. AllRows.Where(r => TestTally.Counts(r.Name, r.Status))];

    public int Passed => Tally.Passed;

    public int Failed => Tally.Failed;

    public int Broken => Tally.Broken;

    public int Warnings => Tally.Warnings;

    public int Total => Tally.Executed;

    /// <summary>
    /// A percentage from 0 to 100. For example, 3 passed of 4 gives 75.0, and no executed tests
    /// gives 0 instead of NaN.
    /// </summary>
    public double PassRate => Total == 0 ? 0 : (double)Passed / Total * PercentScale;

    public bool AllGreen => Tally.AllGreen;

    /// <summary>Summary rows skipped without an execution time, lifecycle phases excluded.</summary>
    public int NotReached { get; } = FromSummaryReport
        ? AllRows.Count(r => r.Status == "SKIPPED" && !RunFolder.HasExecutionTime(r.Duration) && !TestTally.IsLifecycleName(r.Name))
        : 0;

    public IReadOnlyList<string> GetFailedTests() =>
        Rows.Where(r => TestResultStatus.IsFailure(r.Status)).Select(r => r.Name).ToList();

    public string ToText()
    {
        if (Total == 0)
        {
            return "no test reports were written";
        }

        string warned = Warnings > 0 ? $" · {Warnings} warned" : "";
        return $"{Passed} passed · {Failed} failed · {Broken} broken" + warned;
    }

    /// <summary>
    /// The summary's status for a test folder - an exact id or name match first, then a containment match. Null without a summary.
    /// </summary>
    public string? StatusFor(string testFolderName)
    {
        if (!FromSummaryReport)
        {
            return null;
        }

        string key = Slug(testFolderName);
        if (key.Length == 0)
        {
            return null;
        }

        // Exact matches are tried first, so a key that also appears inside another row's slug
        // still resolves to its own row.
        return ExactMatch(key) ?? ContainmentMatch(key);
    }

    private string? ExactMatch(string key) =>
        Rows.FirstOrDefault(row => Slug(row.Id) == key || Slug(row.Name) == key)?.Status;

    private string? ContainmentMatch(string key)
    {
        foreach (RunTestRow row in Rows)
        {
            string rowKey = Slug(row.Id + "_" + row.Name);
            // The first row that matches in either direction wins, so the row order decides ties.
            if (rowKey.Length != 0 && Contains(rowKey, key, row))
            {
                return row.Status;
            }
        }

        return null;
    }

    private static bool Contains(string rowKey, string key, RunTestRow row)
    {
        if (rowKey.Contains(key))
        {
            return true;
        }

        // The length check matters because the slug of "" is "", and every key contains "", which
        // would match any row.
        if (row.Name.Length > 0 && key.Contains(Slug(row.Name)))
        {
            return true;
        }

        string? id = row.Id;
        return id is { Length: > 0 } && key.Contains(Slug(row.Id));
    }

    private static string Slug(string? text) =>
        new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
}
