using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The search box and the filters, as the one value the Runs list is asked.
/// </summary>
public sealed record RunSearch(string Query, RunFilter Filter)
{
    /// <summary>
    /// True when anything is narrowing the list.
    /// </summary>
    public bool IsActive => !string.IsNullOrWhiteSpace(Query) || !Filter.IsEmpty;

    /// <summary>
    /// Decides whether a run belongs in the list.
    /// </summary>
    public bool Matches(RunSummary run) =>
        MatchesQuery(run)
        && Filter.Matches(run);

    private bool MatchesQuery(RunSummary run)
    {
        // Surrounding whitespace is ignored, so a query of only spaces matches everything.
        var query = Query.Trim();
        if (query.Length == 0) return true;

        // Any one of title, plan or a test name containing the text is enough, ignoring case.
        return Contains(run.Title, query)
            || Contains(run.Plan, query)
            || TestNames(run).Any(name => Contains(name, query));
    }

    private static bool Contains(string? text, string query) =>
        text is not null && text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Planned names come first, then the names that ran; lifecycle artifacts are dropped so they
    /// never make a run match.
    /// </summary>
    private static IEnumerable<string> TestNames(RunSummary run) =>
        (run.PlannedTests ?? [])
            .Concat(run.Tests.Select(t => t.Name)
                .Where(n => !RunSummary.IsLifecycleArtifact(n)));

    /// <summary>
    /// Shows nothing until a search or a filter asks for something; the search box is the only thing on the
    /// page then.
    /// </summary>
    public static readonly RunSearch None = new("", RunFilter.None);
}
