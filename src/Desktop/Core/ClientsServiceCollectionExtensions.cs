using BridaVan.Shared;
using BridaVan.Shared.Clients;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Desktop.Core;

/// <summary>Registers the hub clients of a hosting application.</summary>
public static class ClientsServiceCollectionExtensions
{
    /// <summary>The app setting naming the hub's API.</summary>
    public const string WorkspaceEndpointSetting = "BridaVan:WorkspaceEndpoint";

    /// <summary>The hub's API when no setting names one.</summary>
    public const string DefaultWorkspaceEndpoint = "https://workspaces.example";

    /// <summary>
    /// Adds the signed-in user's token (<see cref="TokenProvider"/>), the workspace state and the hub clients, all
    /// talking to <c>BridaVan:WorkspaceEndpoint</c>.
    /// </summary>
    public static IServiceCollection AddBridaVanClients(this IServiceCollection services, IConfiguration configuration)
    {
        var endpoint = new Uri(configuration[WorkspaceEndpointSetting] is { Length: > 0 } set ? set : DefaultWorkspaceEndpoint);
        services.AddSingleton<TokenProvider>();
        services.AddSingleton<WorkspaceState>();
        services.AddHttpClient<WorkspaceMembershipsClient>(http => http.BaseAddress = endpoint);
        services.AddHttpClient<AccessTokensClient>(http => http.BaseAddress = endpoint);
        services.AddHttpClient<WorkspacesClient>(http => http.BaseAddress = endpoint);
        return services;
    }
}
