using BridaVan.AppData.Storage;
using BridaVan.Desktop.Core.Cli;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Services;
using BridaVan.UI.Components.Pages;
using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.UI;

/// <summary>The /settings/general pane rendered to HTML: its cards, the run service card among them.</summary>
public sealed class SettingsPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-settings-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>
    /// The section sets both the route and the page's Section parameter, so the two always agree.
    /// </summary>
    private async Task<string> RenderAsync(bool withInstallation, string section = "general")
    {
        var storage = new FileLocalStorage(Path.Combine(_temp, "data"));
        var projects = new ProjectManager(new StaticRender.SignedIn(), storage);
        await projects.InitializeAsync();
        // No project is ever opened, so the run service card shows its no-project hint.
        using var triggers = new ProjectTriggers(projects, new TriggerLease(TriggerHolder.App));
        // A build that carries no run service program: the installation exists but is not available.
        using var runService = new RunHostService(projects, triggers, new WatchedProjectStore(storage),
            withInstallation ? new RunHostInstallation(null) : null, polls: false);
        await using var services = StaticRender.Services("/settings/" + section)
            .AddSingleton<AuthenticationStateProvider>(new StaticRender.SignedIn())
            .AddSingleton(projects)
            .AddSingleton(runService)
            .AddSingleton<IProjectScope>(projects)
            .AddSingleton(new OnboardingJourney(storage))
            .AddSingleton(new OnboardingState(storage))
            .BuildServiceProvider();
        // A bare "Settings" would resolve to the BridaVan.Tests.Settings namespace, so the page
        // type is spelled out in full.
        return await StaticRender.HtmlAsync<BridaVan.UI.Components.Pages.Settings>(services, new Dictionary<string, object?> { ["Section"] = section });
    }

    [Fact]
    public async Task The_general_pane_shows_a_run_service_that_this_build_cannot_start()
    {
        // This installation is built from null, so the service is known but cannot start.
        var html = await RenderAsync(withInstallation: true);

        Assert.Contains("The run service fires triggers and runs their runs while BridaVan Desktop is closed.", html);
        Assert.Contains("Not running", html);
        Assert.Contains("This build carries no run service, so it cannot start. Installed versions of BridaVan Desktop do.", html);
        // The manager was only initialized, never given a project.
        Assert.Contains("Open a project to run its triggers in the run service.", html);
        // Windows alone registers the service at sign-in; elsewhere the row is left out.
        Assert.DoesNotContain("Start at sign-in", html);
    }

    [Fact]
    public async Task Without_a_run_service_installation_the_card_is_left_out()
    {
        var html = await RenderAsync(withInstallation: false);

        Assert.DoesNotContain("Run service", html);
        // This checks that the pane still renders, so the missing card is not just an empty page.
        Assert.Contains("General", html);
    }

    [Fact]
    public async Task The_about_pane_lists_its_links_and_legal_pages()
    {
        var html = await RenderAsync(withInstallation: true, section: "about");

        // Its sections set no Variant: the nav is the link list, not a switcher that leaves out the external links.
        foreach (var url in new[] { "https://docs.vendor.example", "https://hub.vendor.example", "https://www.vendor.example/privacy-policy",
                     "https://www.vendor.example/terms-of-service/general", "https://www.vendor.example/terms-of-service/agent-os" })
            Assert.Contains($"href=\"{url}\" target=\"_blank\"", html);
    }
}
