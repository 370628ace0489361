using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// <c>record_test_result</c>: the agent's verdict on the test (or setup/teardown) that is running, a status word and a
/// short reason, kept in the shared <see cref="TestResultRecorder"/> until the engine settles the phase.
/// </summary>
public sealed class RecordTestResultTool(TestResultRecorder recorder) : Tool(
    name: "record_test_result",
    description: "Record the final result of the current test: call it exactly once, on its own, when the test ends, " +
        "with the status and a short reason naming what was expected and what was observed.",
    inputSchema: new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["status"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray([.. TestResultStatus.AgentStatuses.Select(s => (JsonNode)s)]),
                ["description"] = "The test's status.",
            },
            ["reason"] = new JsonObject { ["type"] = "string", ["description"] = "Why: what was expected and what was observed." },
        },
        ["required"] = new JsonArray { "status", "reason" },
    })
{
    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var raw = input["status"]?.GetValue<string>();
        if (TestResultStatus.Normalize(raw) is not { } status || !TestResultStatus.AgentStatuses.Contains(status))
            return ValueTask.FromResult(ToolResult.Error(
                $"'{raw}' is not a status. Use one of: {string.Join(", ", TestResultStatus.AgentStatuses)}."));

        var reason = input["reason"]?.GetValue<string>()?.Trim() ?? "";
        recorder.Record(status, reason);
        return ValueTask.FromResult(ToolResult.FromText($"Recorded {status}. End your turn now."));
    }
}
