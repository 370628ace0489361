using System.Text.Json.Nodes;
using BridaVan.Caching;
using BridaVan.Conversations;
using BridaVan.Conversations.Truncation;
using BridaVan.Messages;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Agent;

public class TrajectoryCacheTests
{
    [Fact]
    public async Task A_recorded_trajectory_is_replayed_without_asking_the_model_for_its_steps()
    {
        var dir = Directory.CreateTempSubdirectory("bridavan-cache-").FullName;
        try
        {
            // Recording: the model clicks twice, then finishes.
            var clicks = new List<int>();
            var recorder = new ScriptedProvider(
                ScriptedProvider.ToolCall("a", "click", """{"x":1}"""),
                ScriptedProvider.ToolCall("b", "click", """{"x":2}"""),
                Message.Assistant("done"));
            var recorded = await RunAsync(recorder, [Click(clicks)], "click twice");
            Assert.Equal(ActStopReason.Done, recorded.StopReason);

            var cacheManager = new CacheManager();
            cacheManager.StartRecording(dir, "clicks", "click twice", new ToolCollection([Click([])]),
                new CacheWritingOptions { ParameterIdentificationStrategy = ParameterIdentificationStrategy.Preset, VisualVerificationMethod = VisualValidationMethod.None });
            var written = await cacheManager.FinishRecordingAsync(recorded.Messages);
            var path = Path.Combine(dir, "clicks.json");
            Assert.Contains(path, written);
            var file = await CacheManager.ReadCacheFileAsync(path);
            Assert.Equal(new[] { 1, 2 }, file.Trajectory.Select(step => (int)step.Input["x"]!));

            // Replay: the model only hands over to the cache executor and then verifies.
            clicks.Clear();
            var executor = new CacheExecutor(new CacheExecutionOptions { DelayTimeBetweenActions = TimeSpan.Zero, SkipVisualValidation = true }, cacheManager);
            var player = new ScriptedProvider(
                ScriptedProvider.ToolCall("s", "switch_speaker", $$$"""{"speaker_name":"CacheExecutor","speaker_context":{"trajectory_file":{{{JsonValue.Create(path)!.ToJsonString()}}}}}"""),
                ScriptedProvider.ToolCall("v", "verify_cache_execution", """{"success":true,"verification_notes":"menu open"}"""),
                Message.Assistant("verified"));
            var replayed = await RunAsync(player,
                [Click(clicks), new SwitchSpeakerTool([CacheExecutor.HandlerName]), new VerifyCacheExecution(executor)],
                "click twice", executor);

            Assert.Equal(new[] { 1, 2 }, clicks);
            Assert.Equal(3, player.Requests.Count);
            Assert.True(executor.ExecutedFromCache);
            Assert.Equal("verified", replayed.FinalText);
            var after = await CacheManager.ReadCacheFileAsync(path);
            Assert.Equal(1, after.Metadata.ExecutionAttempts);
            Assert.True(after.Metadata.IsValid);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private static Task<ActResult> RunAsync(ScriptedProvider provider, Tool[] tools, string goal, IStepHandler? extra = null) =>
        new Conversation(provider, new ToolCollection(tools), new ActOptions(), new VlmStepHandler(),
                new SummarizingTruncationStrategy(),
                new ConversationWiring { ExtraHandlers = extra is null ? [] : [extra] })
            .ExecuteAsync([Message.User(goal)]);

    private static ClickTool Click(List<int> clicks) => new(clicks) { IsCacheable = true };

    private sealed class ClickTool(List<int> clicks) : Tool("click", "clicks at x", new JsonObject { ["type"] = "object" })
    {
        public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            clicks.Add((int)input["x"]!);
            return ValueTask.FromResult(ToolResult.FromText("clicked"));
        }
    }
}
