using BridaVan.AppData.Storage;
using BridaVan.Devices.DeviceCenter;
using DevicesPage = BridaVan.Devices.DeviceCenter.Components.Pages.Devices;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Profiles;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.DeviceCenter;

/// <summary>The /devices page rendered to HTML with the device services the programs register, over an open project's devices.json.</summary>
public sealed class DevicesPageTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, removed in Dispose.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-devices-page-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>The device services the programs register, with the project at <paramref name="folder"/> open.</summary>
    private async Task<ServiceProvider> ServicesOverAsync(string folder)
    {
        // The project manager's data goes under the temp folder, away from any real user data.
        var projects = new ProjectManager(new StaticRender.SignedIn(), new FileLocalStorage(Path.Combine(_temp, "data")));
        // The manager is initialized before a project is opened.
        await projects.InitializeAsync();
        await projects.OpenAsync(folder);
        return StaticRender.Services("/devices")
            .AddSingleton(projects)
            .AddSingleton(_ => new OnboardingJourney(null))
            .AddDevices()
            .AddDeviceCenterServices()
            .BuildServiceProvider();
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
        await using var services = await ServicesOverAsync(folder);

        var html = await StaticRender.HtmlAsync<DevicesPage>(services);

        Assert.Contains("Everything the agent can control.", html);
        // The device's row: its name and, beneath it, its browser as the row's subtitle.
        Assert.Contains("<span class=\"bridavan-item-row__title\">Checkout Firefox</span><span class=\"bridavan-item-row__subtitle is-mono\">firefox · headless</span>", html);
        Assert.DoesNotContain("No devices yet", html);
        // Binding the open project also merges provisioning's suggested emulator into devices.json, in the background.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (new DevicesFile().Read(devicesJson).Count < 2 && DateTime.UtcNow < until)
            await Task.Delay(50);
        // The suggested emulator is appended after the profile already there.
        Assert.Equal(["checkout-web", "android-emulator"], new DevicesFile().Read(devicesJson).Select(p => p.Id));
    }

    [Fact]
    public async Task Delete_on_an_emulator_profile_asks_first_and_then_removes_it()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        var devicesJson = DevicesFile.PathIn(folder);
        // An android profile with an empty serial and a provision block, as provisioning writes
        // it.
        File.WriteAllText(devicesJson, """
            {"schemaVersion":3,"profiles":[{"type":"android","id":"android-emulator","name":"Android Emulator",
              "client":{"kind":"android","serial":""},"provision":{"provisioner":"android","avdName":"bridavan-android"}}]}
            """);
        await using var services = await ServicesOverAsync(folder);
        var page = new ClickRenderer(services);
        await page.RenderAsync<DevicesPage>();

        // The row's Delete only opens a confirmation; the file still holds the profile.
        await page.ClickAsync("button", "Delete");
        Assert.Contains("Delete Android Emulator?", page.Texts);
        Assert.Single(new DevicesFile().Read(devicesJson));

        // Only the profile: the emulator was never created.
        await page.ClickAsync("input", null, "onchange", new ChangeEventArgs { Value = false });
        // last: true picks the dialog's Delete, which renders after the row's.
        await page.ClickAsync("button", "Delete", last: true);
        Assert.Empty(new DevicesFile().Read(devicesJson));
    }

    [Fact]
    public async Task A_devices_json_that_cannot_be_read_is_not_overwritten_by_an_edit()
    {
        var folder = Path.Combine(_temp, "shop");
        ProjectCreation.CreateFolder(folder);
        ProjectCreation.Apply(folder, ProjectTemplateKind.Blank);
        var devicesJson = DevicesFile.PathIn(folder);
        // Written by a newer build: this one refuses to read it.
        const string newer = """{"schemaVersion":99,"profiles":[]}""";
        File.WriteAllText(devicesJson, newer);
        await using var services = await ServicesOverAsync(folder);
        var binder = services.GetRequiredService<BridaVan.Devices.DeviceCenter.Services.ProjectProfileBinder>();

        // The binder throws instead of rewriting a file it could not read, so the file stays byte
        // for byte the same.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            binder.AddAsync(new DeviceProfile { Kind = "web-browser", Id = "checkout-web", Name = "Checkout Firefox", Client = new WebClientSpec(Browser: "firefox", Headless: true) }));
        Assert.Equal(newer, File.ReadAllText(devicesJson));
    }

    /// <summary>Renders the page and dispatches its events, as the window does: the frames of every component, found by element and text.</summary>
    private sealed class ClickRenderer(IServiceProvider services) : Renderer(services, NullLoggerFactory.Instance)
    {
        private readonly Dictionary<int, RenderTreeFrame[]> _frames = [];
        public override Dispatcher Dispatcher { get; } = Dispatcher.CreateDefault();
        public Task RenderAsync<T>() where T : IComponent =>
            Dispatcher.InvokeAsync(() => RenderRootComponentAsync(AssignRootComponentId(InstantiateComponent(typeof(T)))));
        public IEnumerable<string> Texts => _frames.Values.SelectMany(f => f).Where(f => f.FrameType == RenderTreeFrameType.Text).Select(f => f.TextContent);
        /// <summary>
        /// Rethrowing makes a rendering error fail the test instead of being swallowed.
        /// </summary>
        protected override void HandleException(Exception exception) => throw exception;

        protected override Task UpdateDisplayAsync(in RenderBatch batch)
        {
            // The batch arrays can be longer than Count; only the first Count entries are valid.
            var disposed = batch.DisposedComponentIDs.Array[..batch.DisposedComponentIDs.Count];
            // Frames of disposed components are dropped so Texts no longer shows, say, a closed
            // dialog.
            foreach (var id in disposed)
                _frames.Remove(id);
            for (var i = 0; i < batch.UpdatedComponents.Count; i++)
            {
                var id = batch.UpdatedComponents.Array[i].ComponentId;
                // A component disposed in this same batch has no current frames to read.
                if (disposed.Contains(id)) continue;
                var frames = GetCurrentRenderTreeFrames(id);
                // The range makes a copy, so later renders cannot alter the stored frames.
                _frames[id] = frames.Array[..frames.Count];
            }
            return Task.CompletedTask;
        }

        /// <summary>Fires <paramref name="eventName"/> of the (first or last) <paramref name="element"/> whose text is <paramref name="text"/>.</summary>
        public Task ClickAsync(string element, string? text, string eventName = "onclick", EventArgs? args = null, bool last = false)
        {
            // ElementSubtreeLength counts the element frame itself, so the subtree holds its
            // attributes and nested text.
            var handlers = from frames in _frames.Values
                           from i in Enumerable.Range(0, frames.Length)
                           where frames[i].FrameType == RenderTreeFrameType.Element && frames[i].ElementName == element
                           let subtree = frames.Skip(i).Take(frames[i].ElementSubtreeLength).ToList()
                           where text is null || subtree.Any(f => f.FrameType == RenderTreeFrameType.Text && f.TextContent.Trim() == text)
                           select subtree.First(f => f.FrameType == RenderTreeFrameType.Attribute && f.AttributeName == eventName).AttributeEventHandlerId;
            // First and Last throw when nothing matches, failing the test at the click.
            var handler = last ? handlers.Last() : handlers.First();
            // Events go through the renderer's dispatcher; without args a default mouse event is
            // sent.
            return Dispatcher.InvokeAsync(() => DispatchEventAsync(handler, new EventFieldInfo(), args ?? new MouseEventArgs()));
        }
    }
}
