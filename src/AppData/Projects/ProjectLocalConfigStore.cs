using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.AppData.Projects;

/// <summary>This user's own settings for the project: <c>.bridavan/bridavan.local.json</c>, which stays on this computer.</summary>
public sealed class ProjectLocalConfigStore(ConfigSchema catalog, string projectRoot)
    : ProjectFileConfigStore(catalog, projectRoot, System.IO.Path.Combine(ProjectLocalLocation.Of(projectRoot), FileName), PersistenceScope.ProjectLocal)
{
    public const string FileName = "bridavan.local.json";
}
