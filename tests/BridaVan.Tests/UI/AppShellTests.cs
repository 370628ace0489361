/*
 * Renders the desktop shell with the /tests page as its content, over a blank project with one
 * extra test, and checks that the project's test tree appears in the shell's side panel. The
 * services are those the test center registers, and the project is opened through ProjectManager
 * before the render.
 */
using BridaVan.AppData.Storage;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.UI.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.UI;

/// <summary>The desktop shell around the /tests page, rendered to HTML with a one-test project open.</summary>
public sealed class AppShellTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-shell-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public async Task The_tests_page_puts_the_project_test_tree_into_the_shell_side_panel()
    {
        var folder = Path.Combine(_temp, "shop");
        // The project comes from the blank template, and checkout_flow.md is the name looked for
        // in the panel.
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        File.WriteAllText(Path.Combine(folder, "tests", "checkout_flow.md"), "# Checkout\n");
        // The container is disposed when the test ends, after the HTML has been taken.
        await using var services = StaticRender.Services("/tests")
            .AddSingleton<AuthenticationStateProvider, StaticRender.SignedIn>()
            .AddSingleton<ILocalStorage>(new FileLocalStorage(Path.Combine(_temp, "data")))
            .AddSingleton<DeviceProfileService>()
            .AddSingleton<IShellLauncher, StaticRender.NoShell>()
            .AddSingleton<ICommitMessageGenerator>(new CommitMessageGenerator(null!))
            .AddTestCenterServices()
            .BuildServiceProvider();
        // The same ProjectManager the page resolves; it is opened before rendering so the tree has
        // a project to show.
        var projects = services.GetRequiredService<ProjectManager>();
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);

        // The Tests page is passed as the shell's child content, the way a routed page would sit
        // inside the layout.
        var html = await StaticRender.HtmlAsync<AppShell>(services, new Dictionary<string, object?>
        {
            ["ChildContent"] = (RenderFragment)(b => { b.OpenComponent<BridaVan.TestCenter.Components.Pages.Tests>(0); b.CloseComponent(); }),
        });

        // An ordinal search for this exact opening tag, so a changed class attribute fails the
        // test; the HTML is passed as the assertion message to show the markup.
        var pane = html.IndexOf("<aside class=\"bridavan-shell-pane\">", StringComparison.Ordinal);
        Assert.True(pane >= 0, html);
        // Only the text up to the first closing aside tag after the panel is checked, so the name
        // has to appear inside the side panel itself.
        Assert.Contains("checkout_flow", html[pane..html.IndexOf("</aside>", pane, StringComparison.Ordinal)]);
    }
}
