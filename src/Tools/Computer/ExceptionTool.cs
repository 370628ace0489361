using System.Text.Json.Nodes;

namespace BridaVan.Tools.Computer;

/// <summary>
/// <c>exception_tool</c>: the agent reports broken infrastructure and the whole run stops. It never
/// touches a device; calling it throws <see cref="AgentReportedFailureException"/> with the agent's message.
/// </summary>
public sealed class ExceptionTool : Tool
{
    public ExceptionTool()
        : base(
            "exception_tool",
            "Abort the entire execution because of an infrastructure or tool error (for example a lost "
            + "connection or a device that cannot be reached). Use it only when no further test can succeed.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["message"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "What went wrong.",
                    },
                },
                ["required"] = new JsonArray("message"),
            })
    {
    }

    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) =>
        throw new AgentReportedFailureException(input["message"]?.GetValue<string>() ?? "The agent aborted the execution.");
}
