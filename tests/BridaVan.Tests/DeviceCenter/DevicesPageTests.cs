using System.Security.Claims;
using BlazorBlueprint.Components;
using BridaVan.AppData.Storage;
using BridaVan.DesignSystem;
using BridaVan.Devices.DeviceCenter;
using DevicesPage = BridaVan.Devices.DeviceCenter.Components.Pages.Devices;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Profiles;
using BridaVan.Shared.Onboarding;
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

namespace BridaVan.Tests.DeviceCenter;

/// <summary>The /devices page rendered to HTML with the device services the programs register, over an open project's devices.json.</summary>
public sealed class DevicesPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-devices-page-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private sealed class Navigation : NavigationManager
    {
        public Navigation() => Initialize("http://localhost/", "http://localhost/devices");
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
    public async Task Lists_the_device_the_projects_devices_json_holds()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        var devicesJson = DevicesFile.PathIn(folder);
        new DevicesFile().Write(devicesJson,
            [new DeviceProfile { Kind = "web-browser", Id = "checkout-web", Name = "Checkout Firefox", Client = new WebClientSpec(Browser: "firefox", Headless: true) }]);
        var projects = new ProjectManager(new SignedIn(), new FileLocalStorage(Path.Combine(_temp, "data")));
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);
        await using var services = new ServiceCollection()
            .AddDesignSystem(false)
            .AddBlazorBlueprintComponents()
            .AddSingleton<NavigationManager>(new Navigation())
            .AddSingleton<IJSRuntime, NoJs>()
            .AddSingleton(projects)
            .AddSingleton(_ => new OnboardingJourney(null))
            .AddDevices()
            .AddDeviceCenterServices()
            .BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);

        var html = System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<DevicesPage>()).ToHtmlString()));

        Assert.Contains("Everything the agent can control.", html);
        // The device's row: its name and, beneath it, its browser as the row's subtitle.
        Assert.Contains("<span class=\"bridavan-item-row__title\">Checkout Firefox</span><span class=\"bridavan-item-row__subtitle is-mono\">firefox · headless</span>", html);
        Assert.DoesNotContain("No devices yet", html);
        // Binding the open project also merges provisioning's suggested emulator into devices.json, in the background.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (new DevicesFile().Read(devicesJson).Count < 2 && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.Equal(["checkout-web", "android-emulator"], new DevicesFile().Read(devicesJson).Select(p => p.Id));
    }
}
