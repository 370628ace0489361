using BridaVan.Operations.Run.Components.Runs;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The Runs view's search, kept per project so the query is remembered when the operator comes back to it.
/// </summary>
public sealed class RunSearchState {

    /// <summary>
    /// Ordinal keys, so roots differing only in case or separators are kept as different projects.
    /// </summary>
    private readonly Dictionary<string, RunSearch> _byProject = new(StringComparer.Ordinal);

    /// <summary>The project's current search — <see cref="RunSearch.None"/> until its first touch.</summary>
    public RunSearch For(string projectRoot) => _byProject.GetValueOrDefault(projectRoot ?? string.Empty, RunSearch.None);

    /// <summary>The project's search, replaced.</summary>
    public void Set(string projectRoot, RunSearch search) => _byProject[projectRoot ?? string.Empty] = search;
}
