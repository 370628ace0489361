using System.Security.Claims;
using BlazorBlueprint.Components;
using BridaVan.AppData.Storage;
using BridaVan.DesignSystem;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Plans;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Components.Pages;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.TestCenter;

/// <summary>The /plans screen rendered to HTML with the test center's services, over plans saved through PlanService.</summary>
public sealed class PlansPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-plans-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private sealed class Navigation : NavigationManager
    {
        public Navigation() => Initialize("http://localhost/", "http://localhost/plans");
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

    [Fact]
    public async Task Lists_the_saved_plans_with_their_tests_and_device()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        File.WriteAllText(Path.Combine(folder, "tests", "checkout.md"), "# Checkout\n");

        await using var services = new ServiceCollection()
            .AddDesignSystem(false)
            .AddBlazorBlueprintComponents()
            .AddSingleton<NavigationManager, Navigation>()
            .AddSingleton<IJSRuntime, NoJs>()
            .AddSingleton<AuthenticationStateProvider, SignedIn>()
            .AddSingleton<ILocalStorage>(new FileLocalStorage(Path.Combine(_temp, "data")))
            .AddSingleton<DeviceProfileService>()
            .AddTestCenterServices()
            .BuildServiceProvider();
        var projects = services.GetRequiredService<ProjectManager>();
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);
        var plans = services.GetRequiredService<PlanService>();
        await plans.SaveAsync(ProjectRoot.Of(folder), null, "smoke", new TestPlan { Tests = ["tests/checkout.md"], Devices = ["local"] });
        await plans.SaveAsync(ProjectRoot.Of(folder), null, "phones", new TestPlan { Tests = ["tests/checkout.md"], Devices = ["pixel-8"] });

        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        var html = System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<Plans>()).ToHtmlString()));

        Assert.Contains("Test Plans", html);
        Assert.Contains("1 test · This computer", html);
        Assert.Contains("Run this plan on This computer", html);
        // A plan whose only device is no profile of this machine cannot run.
        Assert.Contains("1 test · pixel-8", html);
        Assert.Contains("device missing", html);
        Assert.DoesNotContain("No test plans yet", html);
    }
}
