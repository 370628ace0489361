using BridaVan.AppData.Storage;
using BridaVan.TestCenter.Components.Pages;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.TestCenter;

/// <summary>The /project/export screen rendered to HTML with its services, over a project opened by ProjectManager.</summary>
public sealed class ProjectExportPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-export-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private async Task<(string Html, NavigationManager Nav)> RenderAsync(string? open)
    {
        // Built by hand so a project can be opened before the page renders.
        var projects = new ProjectManager(new StaticRender.SignedIn(), new FileLocalStorage(Path.Combine(_temp, "data")));
        await projects.InitializeAsync();
        if (open is not null)
            await projects.OpenAsync(open);
        // The provider is disposed on return. The navigation manager is taken from it in the
        // return expression, before disposal.
        await using var services = StaticRender.Services("/project/export")
            .AddSingleton(projects)
            .AddSingleton<ISaveFilePicker, NullSaveFilePicker>()
            .BuildServiceProvider();
        return (await StaticRender.HtmlAsync<ProjectExport>(services), services.GetRequiredService<NavigationManager>());
    }

    [Fact]
    public async Task Shows_the_open_project_and_counts_its_files()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        File.WriteAllText(Path.Combine(folder, "tests", "checkout.md"), "# Checkout\n");
        // Counted after the template and the test file are written, so this is the number the page
        // should show.
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count();

        var (html, nav) = await RenderAsync(folder);

        Assert.Contains("Export project", html);
        Assert.Contains("shop", html);
        Assert.Contains($"{files} files", html);
        Assert.Contains("Include agent workspace", html);
        // With a project open, the page stays where it is.
        Assert.EndsWith("/project/export", nav.Uri);
    }

    [Fact]
    public async Task Without_an_open_project_it_goes_home()
    {
        var (html, nav) = await RenderAsync(null);

        Assert.DoesNotContain("Include agent workspace", html);
        // Without a project, the page navigates to the base URI.
        Assert.Equal("http://localhost/", nav.Uri);
    }
}
