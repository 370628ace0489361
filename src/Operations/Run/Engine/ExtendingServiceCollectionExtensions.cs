using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Mcp;
using BridaVan.Operations.Run.Engine.Tools.Default;
using BridaVan.Operations.Run.Engine.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Registers the tool sources and the service that loads them.</summary>
public static class ExtendingServiceCollectionExtensions
{
    public static IServiceCollection AddExtending(this IServiceCollection services)
    {
        // All sources are singletons, so one instance of each serves every run the container
        // handles.
        services.AddSingleton<DefaultToolsSource>();
        services.AddSingleton<StoreToolsSource>();
        services.AddSingleton<CustomToolsSource>();
        services.AddSingleton<McpToolsSource>();
        // The container resolves the public constructor, since the internal one taking four
        // interfaces is not visible to it.
        services.AddSingleton<ExtendingService>();
        return services;
    }

    /// <summary>
    /// The tool-loading service standing alone, for tooling that wants a run's tools without hosting a server.
    /// </summary>
    public static ExtendingService Create()
        => new(new DefaultToolsSource(), new StoreToolsSource(), new CustomToolsSource(), new McpToolsSource());
}
