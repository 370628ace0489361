using System.Text.Json.Nodes;
using BridaVan.Caching;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Surface;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Agent;

public class TrajectoryCacheTests
{
    [Fact]
    public async Task The_first_act_records_its_trajectory_and_the_next_replays_it_without_asking_the_model_for_the_steps()
    {
        var dir = Directory.CreateTempSubdirectory("bridavan-cache-").FullName;
        try
        {
            var clicks = new List<int>();
            // The surface has no targets to look at, so visual verification and validation are
            // off. There is no delay between replayed steps.
            var caching = new CachingOptions
            {
                Strategy = CachingStrategy.Auto,
                CacheDir = dir,
                Filename = "clicks",
                Writing = new CacheWritingOptions { ParameterIdentificationStrategy = ParameterIdentificationStrategy.Preset, VisualVerificationMethod = VisualValidationMethod.None },
                Execution = new CacheExecutionOptions { DelayTimeBetweenActions = TimeSpan.Zero, SkipVisualValidation = true },
            };
            // Filename "clicks" is stored as clicks.json in CacheDir.
            var path = Path.Combine(dir, "clicks.json");

            // First act: no trajectory yet, so the model clicks twice and the run is recorded.
            var recorder = new ScriptedProvider(
                ScriptedProvider.ToolCall("a", "click", """{"x":1}"""),
                ScriptedProvider.ToolCall("b", "click", """{"x":2}"""),
                Message.Assistant("done"));
            // Two tool calls, then the final text. A fourth request would throw in
            // ScriptedProvider.
            var recorded = await ActAsync(recorder, clicks, caching);
            Assert.Equal(ActStopReason.Done, recorded.StopReason);
            var file = await CacheManager.ReadCacheFileAsync(path);
            // The trajectory keeps both clicks in the order they ran.
            Assert.Equal(new[] { 1, 2 }, file.Trajectory.Select(step => (int)step.Input["x"]!));

            // Second act: the model only hands over to the cache executor, which replays both
            // clicks, and then verifies the result.
            clicks.Clear();
            var player = new ScriptedProvider(
                ScriptedProvider.ToolCall("s", "switch_speaker", new JsonObject
                {
                    ["speaker_name"] = CacheExecutor.HandlerName,
                    ["speaker_context"] = new JsonObject { ["trajectory_file"] = path },
                }.ToJsonString()),
                ScriptedProvider.ToolCall("v", "verify_cache_execution", """{"success":true,"verification_notes":"clicked"}"""),
                Message.Assistant("verified"));
            var replayed = await ActAsync(player, clicks, caching);

            Assert.Equal(new[] { 1, 2 }, clicks);
            // One request per scripted reply. The two replayed clicks add none.
            Assert.Equal(3, player.Requests.Count);
            // The last block of the first user message announces the cached trajectory.
            Assert.Contains("CACHED_TRAJECTORY_AVAILABLE", ((TextBlock)player.Requests[0].Messages[0].Content[^1]).Text);
            Assert.Equal("verified", replayed.FinalText);
            var after = await CacheManager.ReadCacheFileAsync(path);
            // One replay counts one execution attempt. The successful verification leaves the
            // trajectory valid.
            Assert.Equal(1, after.Metadata.ExecutionAttempts);
            Assert.True(after.Metadata.IsValid);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private static async Task<ActResult> ActAsync(ScriptedProvider provider, List<int> clicks, CachingOptions caching)
    {
        // A new agent for each act, so only the cache file carries over between them.
        var agent = new BridaVan.Agent(new ClickSurface(clicks), new AgentOptions { VlmProvider = provider });
        await agent.OpenAsync();
        return await agent.ActAsync("click twice", new ActOptions { Caching = caching });
    }

    /// <summary>A surface whose only tool records where it clicked.</summary>
    private sealed class ClickSurface(List<int> clicks) : ISurface
    {
        public string Description => "a test surface";

        public IReadOnlyList<ITarget> Targets => [];

        /// <summary>
        /// Marked cacheable, since the test expects its calls in the recorded trajectory.
        /// </summary>
        public IReadOnlyList<Tool> Tools { get; } = [new ClickTool(clicks) { IsCacheable = true }];

        public IReadOnlyList<Secret> Secrets => [];

        /// <summary>
        /// Any IDisposable serves here; this surface keeps no hooks.
        /// </summary>
        public IDisposable AddHooks(ISurfaceHooks hooks) => new MemoryStream();

        public void RemoveHooks(ISurfaceHooks hooks)
        {
        }

        public Task BindAsync(ModelVision vision, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class ClickTool(List<int> clicks) : Tool("click", "clicks at x", new JsonObject { ["type"] = "object" })
    {
        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            // Input must hold an integer "x", or the cast throws.
            clicks.Add((int)input["x"]!);
            return ValueTask.FromResult(ToolResult.FromText("clicked"));
        }
    }
}
