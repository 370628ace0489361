using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Profiles;
using BridaVan.Models;
using BridaVan.Models.BridaVan;
using BridaVan.Models.OpenAI;
using BridaVan.Operations.Run.Engine;
using BridaVan.Stubs.Hosts;
using BridaVan.Surface;
using BridaVan.Tests.Drivers;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Hosts;

/// <summary>A one-test project run by the engine with a provider pointed at the model stand-in (directly, or as hosted inference through the hub stand-in): the agent looks at the screen, records a pass and the test ends passed.</summary>
public sealed class ModelServerTests
{
    [Fact]
    public async Task A_test_runs_to_a_pass_on_hosted_inference_through_the_hub_with_its_access_token()
    {
        await using var model = await StandIn.StartAsync("model");
        await using var hub = await StandIn.StartAsync("hub", model.Url);
        var (outcome, screenshots) = await RunOneTestAsync(new BridaVanVlmProvider(new BridaVanProviderOptions
        {
            InferenceEndpoint = hub.Url, WorkspaceId = Hub.WorkspaceId.ToString(), Token = Hub.Token,
        }));

        Assert.Equal(PhaseStatus.Pass, outcome);
        // The screen tool is counted exactly once before the pass is recorded.
        Assert.Equal(1, screenshots);
    }

    [Fact]
    public async Task A_test_runs_to_a_pass_with_the_openai_compatible_provider_on_the_model_server()
    {
        await using var model = await StandIn.StartAsync("model");
        // model.Url already ends with '/', so the full chat-completions path is appended directly.
        var (outcome, screenshots) = await RunOneTestAsync(new OpenAICompatibleVlmProvider(new OpenAICompatibleVlmProviderOptions { EndpointUrl = model.Url + "v1/chat/completions", ModelId = "stub" }));

        Assert.Equal(PhaseStatus.Pass, outcome);
        Assert.Equal(1, screenshots);
    }

    /// <summary>`bridavan run` on a web device (RunnerService as the CLI joins it): its saved rows name the device's stages as the device's, and hold the surface's own rows.</summary>
    [Fact]
    public async Task A_web_run_from_the_command_line_keeps_the_device_stages_and_the_surface_rows()
    {
        // Points Playwright at the system's Chromium before the run starts a browser.
        DebianChromium.UseForPlaywright();
        await using var model = await StandIn.StartAsync("model");
        var root = Directory.CreateTempSubdirectory("bv-hosts-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "tests"));
            File.WriteAllText(Path.Combine(root, "tests", "home.md"), "# Home page\nOpen the home page and check that it shows its heading.\n");
            File.WriteAllText(Path.Combine(root, "home.html"), "<html><body><h1>Home</h1></body></html>");
            // The start URL is the file URI of home.html, so no web server is needed.
            new DevicesFile().Write(DevicesFile.PathIn(root), [new DeviceProfile { Kind = "web-browser", Id = "web", Name = "Web",
                Client = new WebClientSpec(Headless: true, StartUrl: new Uri(Path.Combine(root, "home.html")).AbsoluteUri) }]);

            // readConfiguration is false, so this user's saved settings play no part in the run.
            var exit = await BridaVan.Cli.Program.MainCoreAsync(["run", "--project", root, "--ci", "--device", "web", "--model-provider", "openai-compatible",
                "--model-endpoint", model.Url + "v1/chat/completions", "--model-id", "stub"], null, readConfiguration: false);

            // Exactly one conversation.json may exist under the project; each row is turned into
            // "origin role content" for the checks below.
            var rows = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(root, "conversation.json", SearchOption.AllDirectories).Single()))!.AsArray()
                .Select(r => $"{r!["origin"]} {r["role"]} {r["content"]}").ToList();
            Assert.Equal(0, exit);
            Assert.Contains("run stage Starting 'Web'…", rows);
            Assert.Contains(rows, r => r.StartsWith("run stage_end 'Web' is ready, after"));
            Assert.Contains("run stage Releasing 'Web'…", rows);
            Assert.Contains(rows, r => r.StartsWith("run stage_end 'Web' is released, after"));
            Assert.Contains("surface target_added Web (browser) was added", rows);
            Assert.Contains("surface target_ready Web is ready", rows);
            Assert.Contains(rows, r => r.StartsWith("surface screenshot"));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>A one-test project run by the engine on a device whose one tool looks at the screen: the test's outcome.</summary>
    private static async Task<(PhaseStatus? Outcome, int Screenshots)> RunOneTestAsync(IVlmProvider provider)
    {
        var root = Directory.CreateTempSubdirectory("bv-hosts-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "tests"));
            File.WriteAllText(Path.Combine(root, "tests", "home.md"), "# Home page\nOpen the home page and check that it shows its heading.\n");
            var surface = new ScreenSurface();
            var agent = new BridaVan.Agent(surface, new AgentOptions { VlmProvider = provider });
            await agent.OpenAsync();
            var outcomes = new Outcomes();
            // The workspace lies under the temp root, so the finally deletes it too.
            var engine = new RunEngine(new RunnerContext { ProjectRoot = root, AgentWorkspace = Path.Combine(root, ".workspace") }, new RunHooks(new RunLogger(), [outcomes]));

            await engine.RunTargetAsync(agent, "tests/home.md", null);

            return (outcomes.Outcome, surface.Screenshots);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private sealed class Outcomes : IRunHooks
    {
        public PhaseStatus? Outcome { get; private set; }
        /// <summary>
        /// Only the Test phase sets the outcome; other phases leave the last value as it was.
        /// </summary>
        public void OnPhaseEnd(PhaseKind kind, string file, PhaseStatus status, string? reason = null) => Outcome = kind == PhaseKind.Test ? status : Outcome;
    }

    /// <summary>A device whose one tool looks at the screen.</summary>
    private sealed class ScreenSurface : ISurface
    {
        /// <summary>
        /// A public field, so that Interlocked can take it by ref.
        /// </summary>
        public int Screenshots;
        public string Description => "a test screen";
        public IReadOnlyList<ITarget> Targets => [];
        /// <summary>
        /// Every read creates a new tool, but the count lives on the surface, so no calls are lost.
        /// </summary>
        public IReadOnlyList<Tool> Tools => [new Screenshot(this)];
        public IReadOnlyList<Secret> Secrets => [];
        /// <summary>
        /// Hooks are not kept; the MemoryStream only serves as something to dispose.
        /// </summary>
        public IDisposable AddHooks(ISurfaceHooks hooks) => new MemoryStream();
        public void RemoveHooks(ISurfaceHooks hooks) { }
        public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class Screenshot(ScreenSurface surface) : Tool("screenshot", "shows the screen", new JsonObject { ["type"] = "object" })
    {
        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref surface.Screenshots);
            return ValueTask.FromResult(ToolResult.FromText("The home page shows its heading."));
        }
    }
}
