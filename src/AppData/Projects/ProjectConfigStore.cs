using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.AppData.Projects;

/// <summary>The project's shared settings: <c>bridavan.json</c> at the project's root, which travels with the project.</summary>
public sealed class ProjectConfigStore(ConfigSchema catalog, string projectRoot)
    : ProjectFileConfigStore(catalog, projectRoot, System.IO.Path.Combine(ProjectLocation.Of(projectRoot), FileName), PersistenceScope.Project)
{
    public const string FileName = "bridavan.json";
}
