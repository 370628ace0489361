using System.Collections;
using System.Linq;
using BridaVan.AppData.Projects;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Shared;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Desktop.Core;

/// <summary>
/// Registers the shared configuration wiring of a hosting application.
/// </summary>
public static class ConfigurationServiceCollectionExtensions
{
    /// <summary>
    /// Prefix of BridaVan's own assemblies.
    /// </summary>
    private const string BridaVanPrefix = "BridaVan.";

    /// <summary>
    /// Adds the configuration services of a hosting application.
    /// </summary>
    /// <param name="services">
    /// The service collection to register into.
    /// </param>
    /// <param name="local">
    /// The local storage the non-secret configuration is persisted in.
    /// </param>
    /// <param name="secure">
    /// The secure storage the secret configuration is persisted in.
    /// </param>
    /// <param name="host">
    /// The hosting application's assembly, whose references make up the catalog.
    /// </param>
    /// <param name="appSettings">
    /// The hosting application's process settings, the lowest configuration layer.
    /// </param>
    /// <param name="folderMove">
    /// The notice about a moved project folder, if one took place.
    /// </param>
    public static OpenProjectConfigService AddBridaVanConfiguration(
        this IServiceCollection services,
        ILocalStorage local,
        ISecureStorage secure,
        System.Reflection.Assembly host,
        Microsoft.Extensions.Configuration.IConfiguration appSettings,
        string? folderMove = null)
    {
        // The catalog comes first because migration, the store and the service all take it.
        var catalog = UserConfigs.CatalogOf(PartAssembliesOf(host).ToArray());

        if (folderMove != null)
        {
            // Blocks on the write, so the notice is stored before migration and the first load.
            UserConfigNotice.WriteAsync(local, [folderMove]).GetAwaiter().GetResult();
        }

        // Migrates before the store is built, so the first load reads migrated values.
        UserConfigs.MigrateAsync(catalog, local, secure).GetAwaiter().GetResult();

        ProjectRootTracker roots = new();

        // The same tracker instance is registered and passed to the service, so both see the same
        // roots.
        services.AddSingleton(roots);

        // The environment is taken once, before this process sets any variable for its children
        // (the proxy's HTTPS_PROXY, NO_PROXY and the like), so each call builds the process layers
        // from the environment the application was started with, never from what it set itself.
        var started = EnvironmentVariableNames().ToDictionary(name => name, Environment.GetEnvironmentVariable,
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        OpenProjectConfigService config = new(
            catalog,
            UserConfigs.StoreOver(catalog, local, secure),
            roots,
            () => ProcessLayers(catalog, key => appSettings[key], name => started.GetValueOrDefault(name), started.Keys),
            userValues: new LocalUserValues(local));

        // Loaded before registration, so consumers get a loaded service unless a ConfigException
        // was swallowed.
        LoadOnce(config);

        // One instance behind both interfaces keeps their state shared.
        services.AddSingleton<IConfigService>(config);
        services.AddSingleton<IProjectConfigs>(config);

        return config;
    }

    /// <summary>
    /// Reads the configuration once; a configuration error does not stop the application from starting.
    /// </summary>
    private static void LoadOnce(IConfigService config)
    {
        try
        {
            // Only ConfigException is caught. Any other exception still stops startup.
            config.LoadAsync().GetAwaiter().GetResult();
        }
        catch (ConfigException)
        {
            // Unreadable settings must not stop the application from starting.
        }
    }

    /// <summary>
    /// The process's configuration layers in the order of precedence.
    /// </summary>
    /// <param name="catalog">
    /// The catalog.
    /// </param>
    /// <param name="appSetting">
    /// Reads an app setting.
    /// </param>
    /// <param name="variable">
    /// Reads an environment variable.
    /// </param>
    /// <param name="variableNames">
    /// The names of the environment variables.
    /// </param>
    public static IReadOnlyList<ConfigLayer> ProcessLayers(
        ConfigSchema catalog,
        Func<string, string?> appSetting,
        Func<string, string?> variable,
        IEnumerable<string> variableNames)
    {
        // Lowest first: app settings, then the process environment over them.
        return new[]
        {
            ConfigLayer.FromAppSettings(catalog, appSetting),
            ConfigLayer.FromEnvironment(catalog, ConfigSource.ProcessEnvironment, variable, variableNames)
        };
    }

    /// <summary>
    /// The names of the process's environment variables.
    /// </summary>
    private static IEnumerable<string> EnvironmentVariableNames()
    {
        // Environment keys are strings, so the cast holds.
        return Environment.GetEnvironmentVariables().Keys.Cast<string>();
    }

    /// <summary>
    /// The assemblies reachable from the host that reference the configuration concept.
    /// </summary>
    /// <param name="host">
    /// The hosting application's assembly.
    /// </param>
    /// <remarks>
    /// The closure is walked from the host itself, following only BridaVan's own assemblies.
    /// </remarks>
    public static IReadOnlyList<System.Reflection.Assembly> PartAssembliesOf(System.Reflection.Assembly host)
    {
        var concept = typeof(IBridaVanConfig).Assembly.GetName().Name;

        var closure = new Dictionary<string, System.Reflection.Assembly>(StringComparer.Ordinal);
        var pending = new Stack<System.Reflection.Assembly>();
        pending.Push(host);

        while (pending.TryPop(out var assembly))
        {
            // Keyed by simple name, so an assembly reached by several paths is walked once and
            // reference cycles end.
            if (!closure.TryAdd(assembly.GetName().Name ?? "", assembly))
            {
                continue;
            }

            foreach (var reference in assembly.GetReferencedAssemblies())
            {
                var name = reference.Name;
                // Only references with the prefix are followed, so framework and third-party
                // assemblies are never loaded. The host is walked whatever its name.
                if (name != null && name.StartsWith(BridaVanPrefix, StringComparison.Ordinal) && !closure.ContainsKey(name))
                {
                    // Loaded by the reference itself, so the version the build bound to is used.
                    pending.Push(System.Reflection.Assembly.Load(reference));
                }
            }
        }

        // In the one-library build the concept assembly holds the parts itself, and no prefixed reference leads to it.
        closure.TryAdd(concept ?? "", typeof(IBridaVanConfig).Assembly);

        // Ordered by name, so the catalog is the same however the closure happens to have been walked.
        List<System.Reflection.Assembly> parts = [];
        // Only direct references to the concept assembly count. If Host references BridaVan.A,
        // which references BridaVan.B, and only B references the concept, the result is
        // [BridaVan.B].
        parts.AddRange(
            closure.Values
                .Where(a => a.GetName().Name == concept || a.GetReferencedAssemblies().Any(r => r.Name == concept))
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal));
        return parts;
    }
}
