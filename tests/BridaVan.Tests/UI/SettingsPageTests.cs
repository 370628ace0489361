using System.Security.Claims;
using BlazorBlueprint.Components;
using BridaVan.AppData.Storage;
using BridaVan.Desktop.Core.Cli;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Services;
using BridaVan.UI.Components.Pages;
using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Xunit;

namespace BridaVan.Tests.UI;

/// <summary>The /settings/general pane rendered to HTML: its cards, the run service card among them.</summary>
public sealed class SettingsPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-settings-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private sealed class Navigation : NavigationManager
    {
        public Navigation() => Initialize("http://localhost/", "http://localhost/settings/general");
        protected override void NavigateToCore(string uri, NavigationOptions options) => Uri = ToAbsoluteUri(uri).ToString();
    }

    private sealed class NoJs : IJSRuntime
    {
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) => throw new JSException("no JS in a static render");
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<T>(identifier, args);
    }

    private sealed class SignedIn : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "tester")], "test"))));
    }

    private async Task<string> RenderAsync(bool withInstallation)
    {
        var storage = new FileLocalStorage(Path.Combine(_temp, "data"));
        var projects = new ProjectManager(new SignedIn(), storage);
        await projects.InitializeAsync();
        using var triggers = new ProjectTriggers(projects, new TriggerLease(TriggerHolder.App));
        // A build that carries no run service program: the installation exists but is not available.
        using var runService = new RunHostService(projects, triggers, new WatchedProjectStore(storage),
            withInstallation ? new RunHostInstallation(null) : null, polls: false);
        await using var services = new ServiceCollection()
            .AddDesignSystem(false)
            .AddBlazorBlueprintComponents()
            .AddSingleton<NavigationManager>(new Navigation())
            .AddSingleton<IJSRuntime, NoJs>()
            .AddSingleton<AuthenticationStateProvider>(new SignedIn())
            .AddSingleton(projects)
            .AddSingleton(runService)
            .AddSingleton<IProjectScope>(projects)
            .AddSingleton(new OnboardingJourney(storage))
            .AddSingleton(new OnboardingState(storage))
            .BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        var html = await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<BridaVan.UI.Components.Pages.Settings>(ParameterView.FromDictionary(new Dictionary<string, object?> { ["Section"] = "general" }))).ToHtmlString());
        return System.Net.WebUtility.HtmlDecode(html);
    }

    [Fact]
    public async Task The_general_pane_shows_a_run_service_that_this_build_cannot_start()
    {
        var html = await RenderAsync(withInstallation: true);

        Assert.Contains("The run service fires triggers and runs their runs while BridaVan Desktop is closed.", html);
        Assert.Contains("Not running", html);
        Assert.Contains("This build carries no run service, so it cannot start. Installed versions of BridaVan Desktop do.", html);
        Assert.Contains("Open a project to run its triggers in the run service.", html);
        // Windows alone registers the service at sign-in; elsewhere the row is left out.
        Assert.DoesNotContain("Start at sign-in", html);
    }

    [Fact]
    public async Task Without_a_run_service_installation_the_card_is_left_out()
    {
        var html = await RenderAsync(withInstallation: false);

        Assert.DoesNotContain("Run service", html);
        Assert.Contains("General", html);
    }
}
