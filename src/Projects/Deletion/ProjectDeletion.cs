using BridaVan.Persistence;
using BridaVan.Projects.Documents;
using BridaVan.Projects.Extending;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Runs;
using BridaVan.TestCenter.Domain;


namespace BridaVan.Projects.Deletion;


/// Removes the projects' content, and says what it removed: a run answers with its
/// binary path, a plan with the triggers that run it.
public sealed class ProjectDeletion
{
    PlanService Plans;
    ProjectRuns Runs;

    public ProjectDeletion(PlanService plans, ProjectRuns runs)
    {
        Plans = plans;
        Runs = runs;
    }


    /// asks what will go and proceeds only if the user agrees. Naming what goes
    /// goes first, so a stray exchange deletes nothing.
    public async Task<string> DeleteAsync(
        ProjectRoot root,
        DeletionKind kind,
        string path,
        Revision expected,
        Func<string, CancellationToken, Task> confirm,
        CancellationToken cancellationToken = default)
    {
        // The check runs before confirm. A wrong kind or a missing target is refused before the
        // user is asked anything, and the text being confirmed is the one this check built.
        var what = await CheckAsync(root, kind, path, cancellationToken).ConfigureAwait(false);
        await confirm(what, cancellationToken)
            .ConfigureAwait(false);
        // Any kind not listed here, such as a procedure, a test or a folder, falls to the document
        // deletion. A new kind that needs its own store has to be added both here and in
        // CheckAsync.
        switch (kind)
        {
            case DeletionKind.Plan:
                await Plans.DeleteAsync(root, path, expected, cancellationToken).ConfigureAwait(false);
                break;
            case DeletionKind.Run:
                // A run is deleted without the expected revision, unlike the other kinds.
                await Runs.DeleteRunAsync(root, path, cancellationToken).ConfigureAwait(false);
                break;
            case DeletionKind.CustomTool:
                await ProjectCustomTools.DeleteAsync(root, path, expected, cancellationToken)
                    .ConfigureAwait(false);
                break;
            default:
                await ProjectDocuments.DeleteAsync(root, path, expected, cancellationToken)
                    .ConfigureAwait(false);
                break;
        }
        // The text returned is the one the user confirmed, not something read back after the
        // deletion.
        return what;
    }


    /// What one kind would remove, refused when what is named is not that kind:
    /// a test is no folder. Kind policy, so the service holds it.
    private async Task<string> CheckAsync(
        ProjectRoot root,
        DeletionKind kind,
        string path,
        CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case DeletionKind.Plan:
                return CheckPlan(root, path);
            case DeletionKind.Run:
                var binary = await Runs.CheckDeleteAsync(root, path, cancellationToken)
                    .ConfigureAwait(false);
                return $"the run {binary}";
            case DeletionKind.CustomTool:
                return $"the custom tool {ProjectCustomTools.CheckDelete(root, path)}";
            default:
                return CheckDocument(root, kind, path);
        }
    }


    /// The plan itself and the triggers that run it: they reference the stem,
    /// and would dangle every minute.
    private static string CheckPlan(ProjectRoot root, string name)
    {
        // The plan name must match a stem exactly, using an ordinal and case-sensitive comparison.
        if (!PlanService.Stems(root).Contains(name, StringComparer.Ordinal))
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                $"The project has no plan '{name}'. List the plans first.");
        }
        return $"the plan {name} and the triggers that run it";
    }


    /// A procedure or a test is a file, a folder a directory: what is named must
    /// be the kind asked for.
    private static string CheckDocument(ProjectRoot root, DeletionKind kind, string path)
    {
        var (resolved, isDirectory) = ProjectDocuments.CheckDelete(root, path);
        var isProcedure = ProjectDocuments.KindOf(root, resolved)
            == DocumentKind.Procedure;
        // Procedure: a file whose kind is Procedure. Folder: any directory. Anything else, meaning
        // a test: a file that is not a procedure. A mismatch is refused as OutsideProject, not as
        // NotFound.
        if (kind == DeletionKind.Procedure
                ? isDirectory || !isProcedure
                : kind == DeletionKind.Folder
                    ? !isDirectory
                    : isDirectory || isProcedure)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.OutsideProject,
                $"'{path}' is no {Noun(kind)}. Name a {Noun(kind)}, or delete it as the kind it is.");
        }
        // A directory names everything under it, because the whole tree goes. A file answers with
        // its resolved path alone.
        return isDirectory ? $"the folder {resolved} and everything in it" : resolved;
    }


    private static string Noun(DeletionKind kind) =>
        kind switch
        {
            DeletionKind.Procedure => "procedure",
            DeletionKind.Folder => "folder under the tests folder",
            _ => "test"
        };
}
