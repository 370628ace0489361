using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services.Git;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// The single owner of open project data, shared by every surface that reads
/// the project.
/// </summary>
public sealed class ProjectContextService : IDisposable
{
    /// <summary>The project explorer's tree root.</summary>
    public Project Project { get; }

    /// <summary>
    /// Observable Git repository state. It uses the given git fallback identity
    /// and schedules a refresh on every project change.
    /// </summary>
    public GitContext Git { get; }

    /// <summary>
    /// Attaches to an already-loaded tree.
    /// </summary>
    internal ProjectContextService(Project project, (string Name, string Email)? gitFallbackIdentity)
    {
        Project = project;
        Git = new GitContext(project.FullPath, gitFallbackIdentity);
        // Every project change schedules a Git status refresh. Dispose must detach this handler
        // before disposing Git so that no refresh is scheduled on a disposed context.
        Project.Changed += Git.ScheduleRefresh;
    }

    /// <summary>Classifies a node.</summary>
    public static Kind Classify(Node node) => NodeClassification.Of(node);

    public void Dispose()
    {
        // Unsubscribing first keeps a late Changed event from reaching the disposed GitContext.
        Project.Changed -= Git.ScheduleRefresh;
        Git.Dispose();
    }
}
