using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine;
using BridaVan.Projects.Documents;
using BridaVan.Projects.Plans;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

/// <summary>
/// Writing and rearranging documents and plans: every change carries the revision it was read at.
/// </summary>
[McpServerToolType]
public sealed class WriteTools
{
    /// <summary>
    /// The one service this class holds; document writes and moves call ProjectDocuments directly.
    /// </summary>
    private readonly PlanService _plans;

    public WriteTools(PlanService plans) => _plans = plans;

    [McpServerTool(Name = "write_document", Destructive = true)]
    [Description("Creates a test or procedure, or replaces one or the report format (utils/format.md) with the revision you read. Refused while BridaVan Desktop holds unsaved changes of it, and when it changed since you read it: then read it again.")]
    public async Task<DocumentWritten> WriteDocumentAsync(
        [Description("The project's folder path.")] string project,
        [Description("The document's path: under the tests folder for a test, procedures/<name>.md for a procedure, utils/format.md for the report format.")] string path,
        [Description("The whole new text.")] string text,
        [Description("The revision read_document returned; empty to create a new document.")] string revision = "",
        CancellationToken cancellationToken = default)
    {
        // An empty revision becomes null, which means create; any other value must match the
        // document's current revision or the write is refused.
        var written = await ProjectDocuments.WriteAsync(
            ProjectFolders.Existing(project), path, text, revision.Length > 0 ? new Revision(revision) : null, cancellationToken);
        // The returned content hash is the revision a later write_document must pass back.
        return new DocumentWritten(path, written.ContentHash);
    }

    [McpServerTool(Name = "move_document", Destructive = true)]
    [Description("Moves or renames a test or procedure. Plans and triggers that name the old path keep naming it, as in BridaVan Desktop.")]
    public async Task<string> MoveDocumentAsync(
        [Description("The project's folder path.")] string project,
        [Description("The document's path now.")] string from,
        [Description("Its new path.")] string to,
        CancellationToken cancellationToken)
    {
        // Only the document moves; plans and triggers naming the old path are left as they are.
        await ProjectDocuments.MoveAsync(ProjectFolders.Existing(project), from, to, cancellationToken);
        return $"Moved {from} to {to}.";
    }

    [McpServerTool(Name = "save_plan", Destructive = true)]
    [Description("Creates a test plan, or changes one with the revision you read; a new name renames it and moves its triggers along. A plan names tests or folders and the devices they run on.")]
    public async Task<PlanRead> SavePlanAsync(
        [Description("The project's folder path.")] string project,
        [Description("The plan's name, without .yaml.")] string name,
        [Description("The tests and folders it runs, relative to the project, such as tests/login.md.")] string[] tests,
        [Description("The ids of the devices it runs on, from list_devices.")] string[] devices,
        [Description("The plan's name before, to change or rename it; empty for a new plan.")] string previous_name = "",
        [Description("The revision read_plan returned, when you change a plan.")] string revision = "",
        CancellationToken cancellationToken = default)
    {
        var root = ProjectFolders.Existing(project);
        // Changing or renaming a plan without a revision is refused up front, so an edit cannot
        // overwrite a plan the caller never read.
        if (previous_name.Length > 0 && revision.Length == 0)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.Invalid,
                $"Changing the plan '{previous_name}' needs the revision read_plan returned. Read it, then save.");
        }
        var plan = new TestPlan { Tests = [.. tests], Devices = [.. devices] };
        // An empty previous_name becomes null, which makes a new plan; a non-empty one names the
        // plan to change or rename.
        await _plans.SaveAsync(root, previous_name.Length > 0 ? previous_name : null, name, plan,
            revision.Length > 0 ? new Revision(revision) : null, cancellationToken);
        // The revision is read again after saving under the new name, so the caller gets the hash
        // to pass on its next change; it may be null.
        return new PlanRead(name, tests, devices, PlanService.RevisionOf(root, name)?.ContentHash);
    }
}
