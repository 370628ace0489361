using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

public sealed record RunSearch(string Query, RunFilter Filter)
{
    public static readonly RunSearch None = new(string.Empty, RunFilter.None);

    public bool IsActive => !string.IsNullOrWhiteSpace(Query) || !Filter.IsEmpty;

    public bool Matches(RunSummary run) => MatchesQuery(run) && Filter.Matches(run);

    private bool MatchesQuery(RunSummary run)
    {
        // Whitespace-only queries match everything, in line with IsActive.
        string query = Query.Trim();
        if (query.Length == 0) return true;

        return Contains(run.Title, query) ||
               Contains(run.Plan, query) ||
               TestNames(run).Any(name => Contains(name, query));
    }

    private static bool Contains(string? text, string query) =>
        text != null && text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Planned names are searched too, so tests that never produced results can still be found;
    /// lifecycle artifacts are left out.
    /// </summary>
    private static IEnumerable<string> TestNames(RunSummary run) =>
        (run.PlannedTests ?? Array.Empty<string>())
            .Concat(run.Tests.Select(t => t.Name).Where(n => !RunSummary.IsLifecycleArtifact(n)));
}
