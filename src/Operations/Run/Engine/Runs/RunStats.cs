namespace BridaVan.Operations.Run.Engine.Runs;

using BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The story behind a test run: its folder, when it ran, the tally of verdicts and one row
/// per test (id, name, status, duration). <see cref="FromSummaryReport"/> says whether the
/// rows came from a summary report.
/// </summary>
public sealed record RunStats(
    string Folder,
    string FullPath,
    DateTimeOffset? Timestamp,
    TestTally Tally,
    IReadOnlyList<RunTestRow> AllRows,
    bool FromSummaryReport,
    bool PredatesConclusiveVerdicts = false)
{
    /// <summary>
    /// Rows keeps only the rows the tally counts; AllRows still holds the rest for NotReached.
    /// </summary>
    public IReadOnlyList<RunTestRow> Rows { get; } = [.. AllRows.Where(r => TestTally.Counts(r.Name, r.Status))];

    public int Passed => Tally.Passed;
    public int Failed => Tally.Failed;
    public int Broken => Tally.Broken;
    public int Warnings => Tally.Warnings;
    public int Skipped => Tally.Skipped;
    public int Unclear => Tally.Unclear;
    public int Blocked => Tally.Blocked;
    public int Total => Tally.Total;

    /// <summary>
    /// Pass rate as a whole percentage (see <see cref="TestTally.PassRate"/>), or <c>null</c>
    /// when no test was counted.
    /// </summary>
    public int? PassRate => Tally.PassRate;

    /// <summary>Discrimination as a whole percentage, or <c>null</c> when nothing ran.</summary>
    public int? ConclusiveShare => Tally.ConclusiveShare;

    /// <summary>Clean green, as the tally judges it.</summary>
    public bool AllGreen => Tally.AllGreen;

    /// How many named tests produced no evidence — NOT REACHED, read from the data.
    public int NotReached => FromSummaryReport && PredatesConclusiveVerdicts
        ? AllRows.Count(r => r.Status == "SKIPPED" && !RunFolder.HasExecutionTime(r.Duration)
                             && !TestTally.IsLifecycleName(r.Name))
        : 0;

    public IReadOnlyList<string> GetFailedTests() =>
        Rows.Where(r => TestResultStatus.IsFailure(r.Status)).Select(r => r.Name).ToList();

    /// <summary>
    /// With no counted test the tally has nothing to describe, so a fixed sentence stands in.
    /// </summary>
    public string ToText() => Total == 0
        ? "no test reports were written"
        : TestOutcomes.Describe(Tally);

    /// <summary>
    /// The verdict the summary renders for the test whose folder is named
    /// <paramref name="testFolderName"/>. A row matches when its id or its name
    /// <em>equals</em> the slug, OR when one <em>contains</em> the other: leaves generated for
    /// a parameterised data source carry a suffix, so equality alone would miss them.
    ///
    /// <para>Always <c>null</c> when there is no summary.</para>
    /// </summary>
    public string? StatusFor(string testFolderName)
    {
        if (!FromSummaryReport)
            return null;

        var key = Slug(testFolderName);
        if (key.Length == 0)
            return null;

        // Exact matches win over containment, so a short name cannot capture a row whose id or
        // name is an exact match further down.
        return ExactMatch(key) ?? ContainmentMatch(key);
    }

    private string? ExactMatch(string key) => Rows.FirstOrDefault(row =>
        Slug(row.Id) == key || Slug(row.Name) == key)?.Status;

    private string? ContainmentMatch(string key)
    {
        foreach (var row in Rows)
        {
            // Id and name are joined with a space, which Slug turns into an underscore, so the
            // slug can match across the boundary between them.
            var rowKey = Slug(row.Id + " " + row.Name);
            if (rowKey.Length == 0 || !Contains(rowKey, key, row))
                continue;

            return row.Status;
        }

        return null;
    }

    private static bool Contains(string rowKey, string key, RunTestRow row)
    {
        if (rowKey.Contains(key))
            return true;
        // The reverse direction covers a folder slug that is longer than the row's, such as a leaf
        // with a data-source suffix; an empty name is skipped because its slug would be contained
        // in every key.
        if (row.Name.Length > 0 && key.Contains(Slug(row.Name)))
            return true;
        // An empty id is skipped for the same reason.
        return row.Id is { Length: > 0 } && key.Contains(Slug(row.Id));
    }

    /// <summary>
    /// Example: "Login Test (2)" becomes "login_test__2". Every non-alphanumeric character becomes
    /// an underscore and edge underscores are trimmed, so the result can be empty.
    /// </summary>
    private static string Slug(string? text) =>
        new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_')
            .ToArray()).Trim('_');
}
