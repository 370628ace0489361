using System.Security.Claims;
using BridaVan.Shared;
using BridaVan.Shared.Clients;
using BridaVan.Stubs.Hosts;
using BridaVan.Tests.Hosts;
using BridaVan.UI.Components.Onboarding;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.UI;

public sealed class OnboardingWorkspaceStepTests
{
    private sealed class SignedInAtHub : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", SignIn.Subject)], "test"))));
    }

    [Fact]
    public async Task The_workspace_step_lists_the_accounts_workspaces_before_the_main_layout_ever_loaded_them()
    {
        await using var hub = await StandIn.StartAsync("hub");
        var token = new TokenProvider { AuthorizationHeader = Hub.Token };
        // WorkspaceState starts empty and nothing else fills it, so the step has to fetch the
        // memberships itself.
        await using var services = StaticRender.Services("/onboarding")
            .AddSingleton<AuthenticationStateProvider, SignedInAtHub>()
            .AddSingleton(token)
            .AddSingleton<WorkspaceState>()
            .AddSingleton(new WorkspaceMembershipsClient(new HttpClient { BaseAddress = new Uri(hub.Url) }, token))
            .BuildServiceProvider();
        var choice = new WorkspaceChoice();

        var html = await StaticRender.HtmlAsync<OnboardingWorkspaceStep>(services, new Dictionary<string, object?> { ["Choice"] = choice });

        Assert.Contains(Hub.WorkspaceName, html);
        // With exactly one workspace returned, that one is preselected.
        Assert.Equal((1, Hub.WorkspaceId), (choice.Count, choice.Preselected));
    }
}
