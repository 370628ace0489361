using System.Globalization;
using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>Pauses for a number of seconds, at most <c>maxWaitSeconds</c>, e.g. to let a screen settle.</summary>
public sealed class WaitTool(int maxWaitSeconds) : Tool(
    name: "wait",
    description: $"Wait for a number of seconds (at most {maxWaitSeconds}) before the next action, e.g. while a page loads " +
        "or an animation ends. Prefer a screenshot when you only need to check whether something appeared.",
    inputSchema: new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["seconds"] = new JsonObject
            {
                ["type"] = "number",
                ["description"] = $"How long to wait, in seconds, from 0 to {maxWaitSeconds}.",
            },
        },
        ["required"] = new JsonArray { "seconds" },
    })
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var seconds = input["seconds"]?.GetValue<double>() ?? throw new ArgumentException("wait requires a 'seconds' argument.");
        if (double.IsNaN(seconds) || seconds < 0 || seconds > maxWaitSeconds)
            return ToolResult.Error($"'seconds' must be between 0 and {maxWaitSeconds}.");

        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Waited {seconds.ToString(CultureInfo.InvariantCulture)} s.");
    }
}
