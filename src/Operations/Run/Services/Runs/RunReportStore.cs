using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The run-report <i>source</i>: turns the open project's run reports into the folds the dashboards share
/// (<see cref="RunHistory"/>). The dashboard asks it when a page opens. Nothing open → nothing.
/// </summary>
public sealed class RunReportStore {

    private readonly ProjectManager _projects;

    /// <summary>The project folder holding the report tree, relative to the project root — <i>the</i> downloads folder.</summary>
    public const string DownloadsFolderName = "downloads";

    /// <summary>
    /// The project is looked up at call time, so switching projects needs no new store.
    /// </summary>
    public RunReportStore(ProjectManager projects) => _projects = projects;

    /// <summary>Every run's stats of the open project; empty when no project is open.</summary>
    public IReadOnlyList<RunStats> Collect() => _projects.Current is { } project
        ? RunHistory.Collect(project.FullPath)
        : new List<RunStats>();

    /// <summary>Every run's executed cost points of the open project, for the cost dashboard's running total; empty when no project is open.</summary>
    public IReadOnlyList<RunCostPoint> CollectCosts() => _projects.Current is { } project
        ? RunHistory.CollectCosts(project.FullPath)
        : new List<RunCostPoint>();
}
