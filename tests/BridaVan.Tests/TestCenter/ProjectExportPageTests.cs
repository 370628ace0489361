using System.Security.Claims;
using BlazorBlueprint.Components;
using BridaVan.AppData.Storage;
using BridaVan.DesignSystem;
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

/// <summary>The /project/export screen rendered to HTML with its services, over a project opened by ProjectManager.</summary>
public sealed class ProjectExportPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-export-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private sealed class Navigation : NavigationManager
    {
        public Navigation() => Initialize("http://localhost/", "http://localhost/project/export");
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

    private async Task<(string Html, Navigation Nav)> RenderAsync(string? open)
    {
        var nav = new Navigation();
        var projects = new ProjectManager(new SignedIn(), new FileLocalStorage(Path.Combine(_temp, "data")));
        await projects.InitializeAsync();
        if (open is not null)
            await projects.OpenAsync(open);
        await using var services = new ServiceCollection()
            .AddDesignSystem(false)
            .AddBlazorBlueprintComponents()
            .AddSingleton<NavigationManager>(nav)
            .AddSingleton<IJSRuntime, NoJs>()
            .AddSingleton(projects)
            .AddSingleton<ISaveFilePicker, NullSaveFilePicker>()
            .BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<ProjectExport>()).ToHtmlString());
        return (System.Net.WebUtility.HtmlDecode(html), nav);
    }

    [Fact]
    public async Task Shows_the_open_project_and_counts_its_files()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        File.WriteAllText(Path.Combine(folder, "tests", "checkout.md"), "# Checkout\n");
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count();

        var (html, nav) = await RenderAsync(folder);

        Assert.Contains("Export project", html);
        Assert.Contains("shop", html);
        Assert.Contains($"{files} files", html);
        Assert.Contains("Include agent workspace", html);
        Assert.EndsWith("/project/export", nav.Uri);
    }

    [Fact]
    public async Task Without_an_open_project_it_goes_home()
    {
        var (html, nav) = await RenderAsync(null);

        Assert.DoesNotContain("Include agent workspace", html);
        Assert.Equal("http://localhost/", nav.Uri);
    }
}
