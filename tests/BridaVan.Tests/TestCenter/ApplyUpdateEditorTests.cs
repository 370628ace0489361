/*
 * Checks that the update editor and the update dialog each show the plan for the most recently
 * entered archive path, even when reads overlap and finish out of order. Each test opens a blank
 * project through ProjectManager, renders the component inside Capture, and calls its private
 * ReadAsync through an EventCallback, so the component re-renders when each read ends. A slow
 * archive is a named pipe. Reading from it waits until the test writes a zip into it, which lets
 * the test choose which read finishes first. The rendered HTML is then searched for the plan's
 * summary line.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using BridaVan.AppData.Storage;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.TestCenter;

/// <summary>The Apply an update editor rendered with its services over a project opened by ProjectManager, its path field answered as the page's field answers it.</summary>
public sealed class ApplyUpdateEditorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder for the project,
    /// its data and its pipes.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-update-").FullName;

    /// <summary>
    /// The recursive delete removes everything the test created, pipes included.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>
    /// Builds a zip in memory with one small text entry per name, each holding "# name" and a
    /// newline.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        using var bytes = new MemoryStream();
        // The archive leaves the stream open and is closed before ToArray, so the bytes include
        // the archive's closing directory.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
        {
            foreach (var name in names)
            {
                // Each entry's writer is disposed before the next entry is created, because an
                // archive being created allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("# " + name + "\n");
            }
        }
        return bytes.ToArray();
    }

    /// <summary>A pipe: a read of it waits until the test writes the archive into it.</summary>
    private async Task<string> PipeAsync(string name)
    {
        var path = Path.Combine(_temp, name);
        // Needs the Unix mkfifo command; waiting for it to exit makes sure the pipe exists before
        // any read is started on it.
        using var mkfifo = Process.Start("mkfifo", path);
        await mkfifo.WaitForExitAsync();
        return path;
    }

    private static async Task ReleaseAsync(string pipe, byte[] archive)
    {
        // Opening a pipe for writing waits for a reader, so the read must already have been
        // entered before this is called.
        await using var writer = new FileStream(pipe, FileMode.Open, FileAccess.Write);
        // Disposing the writer closes the pipe, which ends the reader's stream and lets the
        // pending read finish.
        await writer.WriteAsync(archive);
    }

    /// <summary>The editor or the dialog over an open project; Enter answers its path field as the field does, an EventCallback on its ReadAsync, so it re-renders after each read.</summary>
    private sealed class OpenEditor(ServiceProvider services, HtmlRenderer renderer, HtmlRootComponent page, IComponent editor) : IAsyncDisposable
    {
        /// <summary>
        /// Binds the component's non-public ReadAsync(string) to this instance; CreateDelegate
        /// throws if the method's signature differs from Func&lt;string, Task&gt;.
        /// </summary>
        private readonly Func<string, Task> _read = editor.GetType().GetMethod("ReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.CreateDelegate<Func<string, Task>>(editor);

        /// <summary>Starts the read and returns it still running.</summary>
        public async Task<Task> Enter(string path)
        {
            Task entered = null!;
            // Only starting the callback on the dispatcher frees it while the read waits, for
            // example on a pipe. The EventCallback targets the editor, so the component re-renders
            // when the returned task completes.
            await renderer.Dispatcher.InvokeAsync(() => { entered = EventCallback.Factory.Create<string>(editor, _read).InvokeAsync(path); });
            return entered;
        }

        /// <summary>
        /// Runs on the dispatcher, so the markup reflects the latest completed render.
        /// </summary>
        public Task<string> Html() => renderer.Dispatcher.InvokeAsync(() => System.Net.WebUtility.HtmlDecode(page.ToHtmlString()));

        public async ValueTask DisposeAsync()
        {
            // The renderer goes before the container whose services its components use.
            await renderer.DisposeAsync();
            await services.DisposeAsync();
        }
    }

    private async Task<OpenEditor> OpenAsync<T>() where T : IComponent
    {
        var folder = Path.Combine(_temp, "shop");
        // The project is created and filled from the blank template before ProjectManager opens
        // it; InitializeAsync runs before OpenAsync.
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        var projects = new ProjectManager(new StaticRender.SignedIn(), new FileLocalStorage(Path.Combine(_temp, "data")));
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);
        var services = StaticRender.Services("/project/update")
            .AddSingleton(projects)
            .AddSingleton<IOpenFilePicker, NullOpenFilePicker>()
            .BuildServiceProvider();
        var renderer = new HtmlRenderer(services, NullLoggerFactory.Instance);
        IComponent editor = null!;
        // Capture sets editor during this render, so it is assigned by the time OpenEditor is
        // built below.
        var page = await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<StaticRender.Capture<T>>(ParameterView.FromDictionary(new Dictionary<string, object?>
        {
            ["Captured"] = (Action<T>)(e => editor = e),
            // The dialog renders its screens only while open.
            ["Open"] = typeof(T) == typeof(ApplyUpdateDialog),
        })));
        return new OpenEditor(services, renderer, page, editor);
    }

    [Fact]
    public async Task A_path_entered_while_the_first_is_still_read_keeps_its_own_plan()
    {
        await using var editor = await OpenAsync<ApplyUpdateEditor>();
        // Reading this pipe waits until ReleaseAsync writes into it.
        var slow = await PipeAsync("slow.zip");
        var quick = Path.Combine(_temp, "quick.zip");
        File.WriteAllBytes(quick, Zip("one.md", "tests/two.md"));

        var first = await editor.Enter(slow);
        // The user enters the second path while the first is still being read, and the first read finishes last.
        await await editor.Enter(quick);
        // The slow archive has one file. If its late result overwrote the plan, the page would
        // read "1 project file,".
        await ReleaseAsync(slow, Zip("one.md"));
        await first;

        var html = await editor.Html();
        // The quick archive holds one.md and tests/two.md, so the kept plan counts two files.
        Assert.Contains("2 project files, 0 deletions listed", html);
        Assert.DoesNotContain("1 project file,", html);
    }

    [Fact]
    public async Task A_read_replaced_by_a_newer_path_does_not_end_the_newer_read()
    {
        await using var editor = await OpenAsync<ApplyUpdateEditor>();
        var older = await PipeAsync("older.zip");
        var newer = await PipeAsync("newer.zip");

        // Both reads wait on pipes, so the older one can be finished while the newer one is still
        // pending.
        var first = await editor.Enter(older);
        var second = await editor.Enter(newer);
        // The older read finishes while the newer one still runs.
        await ReleaseAsync(older, Zip("one.md"));
        await first;

        var html = await editor.Html();
        // Once the older read ends, the page must still show the newer read in progress, not a
        // finished state.
        Assert.Contains("Reading the update…", html);
        Assert.DoesNotContain("1 project file,", html);

        await ReleaseAsync(newer, Zip("one.md", "tests/two.md"));
        // Only once the newer archive has been written does its two-file plan appear.
        await second;
        Assert.Contains("2 project files, 0 deletions listed", await editor.Html());
    }

    [Fact]
    public async Task In_the_dialog_too_a_path_entered_while_the_first_is_still_read_keeps_its_own_plan()
    {
        // The dialog is rendered with Open set, so its screens are in the markup.
        await using var dialog = await OpenAsync<ApplyUpdateDialog>();
        var slow = await PipeAsync("slow.zip");
        var quick = Path.Combine(_temp, "quick.zip");
        File.WriteAllBytes(quick, Zip("one.md", "tests/two.md"));

        var first = await dialog.Enter(slow);
        await await dialog.Enter(quick);
        await ReleaseAsync(slow, Zip("one.md"));
        await first;

        var html = await dialog.Html();
        Assert.Contains("2 project files, 0 deletions listed", html);
        Assert.DoesNotContain("1 project file,", html);
    }
}
