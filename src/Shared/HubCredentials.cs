using System;

using BridaVan.Shared.Auth;

using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Shared;

public sealed record HubCredentials(string WorkspaceId, string AuthorizationHeader)
{
    public static HubCredentials Current(WorkspaceState workspace, TokenProvider tokens)
    {
        var ws = workspace.SelectedWorkspace;
        var auth = tokens.AuthorizationHeader;
        return ws is null || string.IsNullOrEmpty(auth) ? null : new(ws.Id.ToString(), AuthHeader.Normalize(auth));
    }

    public static HubCredentials Current(IServiceProvider services)
    {
        return services.GetService<WorkspaceState>() is { } workspace &&
            services.GetService<TokenProvider>() is { } tokens
            ? Current(workspace, tokens)
            : null;
    }

    public static HubCredentials None { get; } = new("", "");
}
