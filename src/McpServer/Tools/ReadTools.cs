using System.ComponentModel;
using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Devices;
using BridaVan.Projects.Documents;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Ports;
using BridaVan.Projects.Runs;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

/// <summary>
/// Reading what a project holds: the projects BridaVan knows, a project's devices, documents, plans and runs. Every
/// revision a read returns is the one a later write or delete passes back.
/// </summary>
[McpServerToolType]
public sealed class ReadTools(RecentProjectsStore recents, ProjectDevices devices, ProjectRuns runs)
{
    /// <summary>Where <c>list_projects</c> found a project: BridaVan Desktop's recent projects.</summary>
    private const string Recent = "recent";

    /// <summary>
    /// The order is the recent projects' own and is not sorted here. Every entry is marked
    /// "recent".
    /// </summary>
    [McpServerTool(Name = "list_projects", ReadOnly = true), Description(
        "Lists the BridaVan projects of BridaVan Desktop's recent projects, newest first, by their folder paths. " +
        "create_project and open_project add one.")]
    public async Task<IReadOnlyList<ProjectEntry>> ListProjectsAsync() =>
        [.. (await recents.LoadAsync()).Select(project => new ProjectEntry(project.FullPath, Recent))];

    [McpServerTool(Name = "list_devices", ReadOnly = true), Description(
        "Lists the devices of a project (devices.json): each one's id, name, kind and settings, and the revision of devices.json.")]
    public async Task<IReadOnlyList<DeviceRead>> ListDevicesAsync(
        [Description("The project's folder path.")] string project,
        CancellationToken cancellationToken)
    {
        ProjectDeviceList list = await devices.ListAsync(ProjectFolders.Existing(project), cancellationToken);
        // Every device carries the same revision, the one of the whole devices.json.
        return [.. list.Devices.Select(device => DeviceRead.Of(device, list.Revision))];
    }

    [McpServerTool(Name = "read_document", ReadOnly = true), Description(
        "Reads a test, a procedure or the report format (utils/format.md) of a project, with the revision write_document and " +
        "delete_entry take. hasUnsavedChanges is true while BridaVan Desktop holds changes of it that are not saved: the text is the saved one.")]
    public async Task<DocumentRead> ReadDocumentAsync(
        [Description("The project's folder path.")] string project,
        [Description("The document's path in the project, such as tests/login.md.")] string path,
        CancellationToken cancellationToken)
    {
        ProjectDocument document = await ProjectDocuments.ReadAsync(ProjectFolders.Existing(project), path, cancellationToken);
        // A document with no revision gives a null hash.
        return new DocumentRead(document.RelativePath, document.Text, document.Revision?.ContentHash, document.HasDraft);
    }

    [McpServerTool(Name = "read_plan", ReadOnly = true), Description(
        "Reads a test plan of a project: the tests and folders it runs, the ids of the devices it runs on, and the revision save_plan and delete_entry take.")]
    public PlanRead ReadPlan(
        [Description("The project's folder path.")] string project,
        [Description("The plan's name, without .yaml.")] string name)
    {
        ProjectRoot root = ProjectFolders.Existing(project);
        TestPlan plan = PlanService.Read(root, name);
        // A plan without a revision gives an empty hash. Tests and devices are copied into new
        // arrays.
        return new PlanRead(name, [.. plan.Tests], [.. plan.Devices], PlanService.RevisionOf(root, name)?.ContentHash ?? "");
    }

    [McpServerTool(Name = "list_runs", ReadOnly = true), Description(
        "Lists the runs of a project, newest first: each one's folder, start and the counts of its test results.")]
    public IReadOnlyList<RunEntry> ListRuns(
        [Description("The project's folder path.")] string project) =>
        [.. ProjectRuns.List(ProjectFolders.Existing(project)).Select(RunEntry.Of)];

    [McpServerTool(Name = "get_run", ReadOnly = true), Description(
        "The state of a run in the run service, by the id start_run returned: its status, its folder, its message, the step that " +
        "comes next, and the counts of its test results so far.")]
    public async Task<RunState> GetRunAsync(
        [Description("The project's folder path.")] string project,
        [Description("The run's id, from start_run.")] string run_id,
        CancellationToken cancellationToken)
    {
        ProjectRoot root = ProjectFolders.Existing(project);
        // A run the service does not know is refused as not found, not returned empty.
        RunLive live = await runs.LiveAsync(run_id, cancellationToken)
            ?? throw ProjectOperationException.Refused(ProjectRefusal.NotFound, $"The run service has no run '{run_id}'.");
        // A queued run has no folder yet, and so no results to count.
        RunEntry? result = live.RunFolder is { Length: > 0 } folder && Directory.Exists(root.Under(Path.Combine("agent_workspace", folder))) ? RunEntry.Of(ProjectRuns.Get(root, folder).Stats) : null;
        // A null id falls back to the one asked for, and a null folder or message becomes empty.
        // The counts stay null while the run has no folder under agent_workspace, for example
        // "run_01" at agent_workspace/run_01.
        return new RunState(live.RunId ?? run_id, live.Status, live.RunFolder ?? "", live.Message ?? "", live.NextStep, result!);
    }
}
