using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.AppData.Projects;

/// <summary>
/// Loads the resolved configuration for the project rooted at the given path.
/// </summary>
public interface IProjectConfigs
{
	Task<ResolvedConfig> LoadForAsync(string projectRoot, CancellationToken cancellationToken = default);
}
