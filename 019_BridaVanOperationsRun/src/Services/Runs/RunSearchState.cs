using BridaVan.Operations.Run.Components.Runs;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Each project keeps the search box its list was left with; a list page
/// opens on the search that the previous visit ended with.
/// </summary>
public sealed class RunSearchState
{
    /// <summary>
    /// Ordinal comparison: roots differing only in case keep separate searches.
    /// </summary>
    private readonly Dictionary<string, RunSearch> _byProject = new(StringComparer.Ordinal);

    /// <summary>
    /// A null root maps to the empty key, so For and Set agree on it; unknown projects get
    /// RunSearch.None.
    /// </summary>
    public RunSearch For(string projectRoot) =>
        _byProject.GetValueOrDefault(projectRoot ?? string.Empty, RunSearch.None);

    public void Set(string projectRoot, RunSearch search) =>
        _byProject[projectRoot ?? string.Empty] = search;
}
