using BridaVan.AppData.Storage;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Plans;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Components.Pages;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.TestCenter;

/// <summary>The /plans screen rendered to HTML with the test center's services, over plans saved through PlanService.</summary>
public sealed class PlansPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-plans-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public async Task Lists_the_saved_plans_with_their_tests_and_device()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        // The blank template gives the tests folder that the next line writes into.
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        File.WriteAllText(Path.Combine(folder, "tests", "checkout.md"), "# Checkout\n");

        // The page reads the signed-in user, local storage and device profiles, registered here as
        // the test center registers them.
        await using var services = StaticRender.Services("/plans")
            .AddSingleton<AuthenticationStateProvider, StaticRender.SignedIn>()
            .AddSingleton<ILocalStorage>(new FileLocalStorage(Path.Combine(_temp, "data")))
            .AddSingleton<DeviceProfileService>()
            .AddTestCenterServices()
            .BuildServiceProvider();
        var projects = services.GetRequiredService<ProjectManager>();
        await projects.InitializeAsync();
        // The page renders with this folder as the open project.
        await projects.OpenAsync(folder);
        var plans = services.GetRequiredService<PlanService>();
        // Saved through PlanService so the page reads plans as the program writes them: "smoke" on
        // "local", "phones" on "pixel-8".
        await plans.SaveAsync(ProjectRoot.Of(folder), null, "smoke", new TestPlan { Tests = ["tests/checkout.md"], Devices = ["local"] });
        await plans.SaveAsync(ProjectRoot.Of(folder), null, "phones", new TestPlan { Tests = ["tests/checkout.md"], Devices = ["pixel-8"] });

        var html = await StaticRender.HtmlAsync<Plans>(services);

        Assert.Contains("Test Plans", html);
        // The device id "local" shows as This computer.
        Assert.Contains("1 test · This computer", html);
        Assert.Contains("Run this plan on This computer", html);
        // A plan whose only device is no profile of this machine cannot run.
        Assert.Contains("1 test · pixel-8", html);
        Assert.Contains("device missing", html);
        Assert.DoesNotContain("No test plans yet", html);
    }

    [Fact]
    public async Task A_plan_link_with_no_project_open_renders_the_page()
    {
        // The link asks to open a plan, but no project is opened, only the manager initialized.
        await using var services = StaticRender.Services("/plans?open=plans/smoke.yaml")
            .AddSingleton<AuthenticationStateProvider, StaticRender.SignedIn>()
            .AddSingleton<ILocalStorage>(new FileLocalStorage(Path.Combine(_temp, "data")))
            .AddSingleton<DeviceProfileService>()
            .AddTestCenterServices()
            .BuildServiceProvider();
        await services.GetRequiredService<ProjectManager>().InitializeAsync();

        // The plan path is also passed as the parameter. With nothing to open it from, the page
        // must still render.
        var html = await StaticRender.HtmlAsync<Plans>(services, new Dictionary<string, object?> { ["OpenPath"] = "plans/smoke.yaml" });

        Assert.Contains("Test Plans", html);
    }
}
