using System.ComponentModel;
using BridaVan.McpServer.Hosting;
using BridaVan.Projects.Deletion;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

[McpServerToolType]
public sealed class DeleteTools(ProjectDeletion deletion)
{
    [McpServerTool(Name = "delete_entry", Destructive = true)]
    [Description(
        "Deletes a test, procedure, folder under the tests folder, test plan, run or custom tool, after the user "
        + "agreed; it cannot be undone. A plan takes the triggers that run it along. Refused while BridaVan Desktop "
        + "holds unsaved changes in it, while a run has not ended, and when a file or plan changed since you read it.")]
    public async Task<string> DeleteEntryAsync(
        ModelContextProtocol.Server.McpServer server,
        [Description("The project's folder path.")] string project,
        [Description("What to delete: test, procedure, folder, plan, run or custom_tool.")] string kind,
        [Description(
            "A test, procedure or folder by its path in the project, such as tests/login.md; a plan by its name; "
            + "a run by its folder, from list_runs; a custom tool by its file name, such as my_tool.cs.")]
        string path,
        [Description("The revision read_document or read_plan returned, so that a file changed since is not deleted; "
            + "empty deletes it as it is.")]
        string revision = "",
        [Description("True after the user agreed to the delete. Counts only when your client cannot ask the user "
            + "itself.")]
        bool confirm = false,
        CancellationToken cancellationToken = default)
    {
        // An empty revision becomes null, so no changed-since-read check is made. The deletion
        // calls back with its own wording of the entry for the prompt. The confirm flag is only
        // passed on to UserConfirmation.
        string deleted = await deletion.DeleteAsync(
            ProjectFolders.Existing(project),
            KindOf(kind),
            path,
            revision.Length > 0 ? new Revision(revision) : null,
            (what, token) => UserConfirmation.ConfirmAsync(
                server, $"Delete {what}? This cannot be undone.", confirm, token),
            cancellationToken);

        return $"Deleted {deleted}.";
    }

    /// <summary>
    /// Matching ignores case and uses the invariant culture, so the result does not depend on the
    /// server's locale. Any other word is refused as an invalid request, and the message lists the
    /// valid kinds.
    /// </summary>
    private static DeletionKind KindOf(string kind) => kind.ToLowerInvariant() switch
    {
        "test" => DeletionKind.Test,
        "procedure" => DeletionKind.Procedure,
        "folder" => DeletionKind.Folder,
        "plan" => DeletionKind.Plan,
        "run" => DeletionKind.Run,
        "custom_tool" => DeletionKind.CustomTool,
        _ => throw ProjectOperationException.Refused(
            ProjectRefusal.InvalidRequest,
            $"There is no kind '{kind}'. Use test, procedure, folder, plan, run or custom_tool.")
    };
}
