using BridaVan.AppData.Projects;
using BridaVan.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// One project's typed configuration, read through the workspace's <see cref="IProjectConfigs"/> when it is registered,
/// else through the app's <see cref="IConfigService"/>; a miss is the typed defaults.
/// </summary>
internal static class RunProjectConfig {

    /// <returns>The section; the typed default when nothing is configured or the load fails.</returns>
    public static async Task<T> GetAsync<T>(IServiceProvider services, string projectRoot) where T : class, IBridaVanConfig, new() {
        // Without IProjectConfigs the app-wide config is used, and without that the typed
        // defaults.
        if (services.GetService<IProjectConfigs>() is not { } configs) return services.GetService<IConfigService>()?.Get<T>() ?? new T();
        try {
            var loaded = await configs.LoadForAsync(projectRoot).ConfigureAwait(false);
            return loaded.Value.Get<T>();
        } catch (Exception ex) when (ex is ConfigException or IOException or UnauthorizedAccessException) {
            return new T();
        }
    }
}
