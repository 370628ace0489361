using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>Reads the run's scratchpad: the notes earlier tests and setups left for later ones.</summary>
public sealed class ReadScratchpadTool(string workspace) : Tool(
    name: "scratchpad_read_tool",
    description: "Read the scratchpad: notes written earlier in this run with scratchpad_write_tool.",
    inputSchema: new JsonObject { ["type"] = "object", ["properties"] = new JsonObject(), ["required"] = new JsonArray() })
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var path = Scratchpad.PathIn(workspace);
        var text = File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) : "";
        return ToolResult.FromText(text.Length == 0 ? "(the scratchpad is empty)" : text);
    }
}
