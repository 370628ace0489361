using Microsoft.Extensions.DependencyInjection;
using BridaVan.Configuration;
using BridaVan.AppData.Projects;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Resolves the run config for a project from its project config. Without
/// project configs registered it falls back to the user config.
/// </summary>
internal static class RunProjectConfig
{
    /// <summary>
    /// The project config is read only when project configs are registered; otherwise the user
    /// config is used, and a type default if no config service either.
    /// </summary>
    public static async Task<T> GetAsync<T>(IServiceProvider services, string projectRoot)
        where T : class, IBridaVanConfig, new()
    {
        var projectConfigs = services.GetService<IProjectConfigs>();
        if (projectConfigs is null)
        {
            return services.GetService<IConfigService>()?.Get<T>() ?? new();
        }

        // A config, IO or access error while loading yields defaults rather than failing the run;
        // other exceptions still propagate.
        try
        {
            var cfg = await projectConfigs.LoadForAsync(projectRoot).ConfigureAwait(false);
            return cfg.Value.Get<T>();
        }
        catch (Exception ex) when (ex is ConfigException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
