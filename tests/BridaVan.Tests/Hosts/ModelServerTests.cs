using System.Text.Json.Nodes;
using BridaVan.Models;
using BridaVan.Models.BridaVan;
using BridaVan.Models.OpenAI;
using BridaVan.Operations.Run.Engine;
using BridaVan.Stubs.Hosts;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Surface;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Hosts;

/// <summary>An act of a test with a provider pointed at the model stand-in (directly, or as hosted inference through the hub stand-in): it looks at the screen, records a pass and ends.</summary>
public sealed class ModelServerTests
{
    [Fact]
    public async Task A_test_act_records_a_pass_on_hosted_inference_through_the_hub_with_its_access_token()
    {
        await using var model = await StandIn.StartAsync("model");
        await using var hub = await StandIn.StartAsync("hub", model.Url);
        var (outcome, screenshots) = await RunOneTestAsync(new BridaVanVlmProvider(new BridaVanProviderOptions
        {
            InferenceEndpoint = hub.Url, WorkspaceId = Hub.WorkspaceId.ToString(), Token = Hub.Token,
        }));

        Assert.Equal(TestResultStatus.Passed, outcome);
        Assert.Equal(1, screenshots);
    }

    [Fact]
    public async Task A_test_act_records_a_pass_with_the_openai_compatible_provider_on_the_model_server()
    {
        await using var model = await StandIn.StartAsync("model");
        var (outcome, screenshots) = await RunOneTestAsync(new OpenAICompatibleVlmProvider(new OpenAICompatibleVlmProviderOptions { EndpointUrl = model.Url + "v1/chat/completions", ModelId = "stub" }));

        Assert.Equal(TestResultStatus.Passed, outcome);
        Assert.Equal(1, screenshots);
    }

    /// <summary>One act of a test with the engine's record_test_result tool beside the device's screenshot: the outcome recorded.</summary>
    private static async Task<(string? Outcome, int Screenshots)> RunOneTestAsync(IVlmProvider provider)
    {
        var surface = new ScreenSurface();
        var recorder = new TestResultRecorder();
        var options = new AgentOptions { VlmProvider = provider };
        options.Tools.Add(new RecordTestResultTool(recorder));
        var agent = new BridaVan.Agent(surface, options);
        await agent.OpenAsync();
        recorder.Begin("home.md");

        await agent.ActAsync("Open the home page and check that it shows its heading.");

        return (recorder.Take()?.Status, surface.Screenshots);
    }

    /// <summary>A device whose one tool looks at the screen.</summary>
    private sealed class ScreenSurface : ISurface
    {
        public int Screenshots;
        public string Description => "a test screen";
        public IReadOnlyList<ITarget> Targets => [];
        public IReadOnlyList<Tool> Tools => [new Screenshot(this)];
        public IReadOnlyList<Secret> Secrets => [];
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
