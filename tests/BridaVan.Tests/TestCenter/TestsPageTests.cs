/*
 * Renders the /tests page with the test center's services over a blank project that has one test,
 * tests/checkout.md. The test is opened in a tab the way the tree opens it, and its content is
 * loaded into the editor. The page's private handlers are then called by name through reflection
 * on the renderer's dispatcher, in the order its controls would call them. The tests change the
 * test's content, sometimes also change the file on disk, close the tab and read the file back.
 * Each checks that the edit is what ends up on disk.
 */
using System.Reflection;
using BridaVan.AppData.Storage;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Persistence;
using BridaVan.Shared.Secrets;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Components.Pages;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using File = System.IO.File;
using TestsPage = BridaVan.TestCenter.Components.Pages.Tests;

namespace BridaVan.Tests.TestCenter;

/// <summary>The /tests page rendered with the test center's services over a one-test project, its tab and editor events answered as the page's own controls answer them.</summary>
public sealed class TestsPageTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-tests-page-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>The page with checkout.md open in a tab, and a call to its handlers on the renderer's dispatcher.</summary>
    private sealed class OpenPage(HtmlRenderer renderer, ServiceProvider services, TestsPage page, string path) : IAsyncDisposable
    {
        /// <summary>
        /// The absolute path of checkout.md on disk, which the tests read back or overwrite.
        /// </summary>
        public string Path => path;

        /// <summary>
        /// Looks the test up in the project ProjectManager currently has open; the cast fails if
        /// that entry is not a File.
        /// </summary>
        public BridaVan.TestCenter.Domain.File File => (BridaVan.TestCenter.Domain.File)services.GetRequiredService<ProjectManager>().Current!.Find("tests/checkout.md")!;

        /// <summary>
        /// Finds a non-public instance method by name and awaits it when it returns a Task; a void
        /// handler counts as done at once. The arguments must fit the handler's parameters, or
        /// Invoke throws.
        /// </summary>
        public Task Call(string handler, params object[] args) => renderer.Dispatcher.InvokeAsync(() =>
            typeof(TestsPage).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, args) as Task ?? Task.CompletedTask);

        public async ValueTask DisposeAsync()
        {
            await renderer.DisposeAsync();
            await services.DisposeAsync();
        }
    }

    private async Task<OpenPage> OpenAsync()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        // The test is written before the project is opened, so it is part of the project from the
        // start.
        File.WriteAllText(Path.Combine(folder, "tests", "checkout.md"), "# Checkout\n");
        var services = StaticRender.Services("/tests")
            .AddSingleton<AuthenticationStateProvider, StaticRender.SignedIn>()
            .AddSingleton<ILocalStorage>(new FileLocalStorage(Path.Combine(_temp, "data")))
            .AddSingleton<DeviceProfileService>()
            .AddSingleton<IShellLauncher, StaticRender.NoShell>()
            .AddSingleton<ISecretStore, NullSecretStore>()
            .AddSingleton<ICommitMessageGenerator>(new CommitMessageGenerator(null!))
            .AddTestCenterServices()
            .BuildServiceProvider();
        // The same ProjectManager instance the page resolves; it has to be initialized and opened
        // before the page renders.
        var projects = services.GetRequiredService<ProjectManager>();
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);
        var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        TestsPage page = null!;
        // Capture hands over the page instance created during this render, so page is set before
        // OpenPage is built.
        await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<StaticRender.Capture<TestsPage>>(
            ParameterView.FromDictionary(new Dictionary<string, object?> { ["Captured"] = (Action<TestsPage>)(p => page = p) })));
        var open = new OpenPage(renderer, services, page, Path.Combine(folder, "tests", "checkout.md"));
        // The tree opens the test in a tab, which loads it into the editor.
        await renderer.Dispatcher.InvokeAsync(() => services.GetRequiredService<EditorTabState>().For(projects.Current!.FullPath).OpenIds.Add("tests/checkout.md"));
        await open.Call("HandleTabChangeAsync", "tests/checkout.md");
        return open;
    }

    [Fact]
    public async Task An_autosaved_edit_typed_just_before_its_tab_closes_is_written()
    {
        await using var page = await OpenAsync();
        // Autosave is turned on before the edit, so the edit is left pending when the tab closes.
        await page.Call("SetAutosaveAsync", true);

        await page.Call("HandleContentChanged", page.File, "# Checkout\n\nPay by card.\n");
        await page.Call("HandleCloseTabAsync", "tests/checkout.md");
        // Past the autosave's delay, so a write still pending would have landed too.
        await Task.Delay(600);

        // The compared text must match the edited content exactly, newlines included.
        Assert.Equal("# Checkout\n\nPay by card.\n", File.ReadAllText(page.Path));
    }

    [Fact]
    public async Task Saving_from_the_close_dialog_over_a_change_on_disk_keeps_the_edit_for_overwrite()
    {
        await using var page = await OpenAsync();
        await page.Call("HandleContentChanged", page.File, "# Checkout\n\nPay by card.\n");
        // The file on disk now differs from what the editor loaded, so the save that follows runs
        // into a conflict.
        File.WriteAllText(page.Path, "# Checkout\n\nPay in cash.\n");

        // Closing the edited tab asks first; Save meets the change on disk, and the conflict dialog answers Overwrite.
        await page.Call("HandleCloseTabAsync", "tests/checkout.md");
        await page.Call("ConfirmCloseSaveAsync");
        await page.Call("OverwriteOnDiskAsync");

        Assert.Equal("# Checkout\n\nPay by card.\n", File.ReadAllText(page.Path));
    }

    [Fact]
    public async Task An_autosaved_edit_that_meets_a_change_on_disk_as_its_tab_closes_is_kept_for_overwrite()
    {
        await using var page = await OpenAsync();
        // This time no Save is chosen: the autosave itself runs into the change on disk when the
        // tab closes.
        await page.Call("SetAutosaveAsync", true);
        await page.Call("HandleContentChanged", page.File, "# Checkout\n\nPay by card.\n");
        File.WriteAllText(page.Path, "# Checkout\n\nPay in cash.\n");

        await page.Call("HandleCloseTabAsync", "tests/checkout.md");
        // Answering Overwrite must still write the edit, even though its tab is already closed.
        await page.Call("OverwriteOnDiskAsync");

        Assert.Equal("# Checkout\n\nPay by card.\n", File.ReadAllText(page.Path));
    }
}
