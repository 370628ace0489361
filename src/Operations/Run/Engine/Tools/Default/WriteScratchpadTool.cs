using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>Appends a note to the run's scratchpad, so later tests (each a fresh conversation) can read it.</summary>
public sealed class WriteScratchpadTool(string workspace) : Tool(
    name: "scratchpad_write_tool",
    description: "Append a note to the scratchpad, for later tests of this run to read with scratchpad_read_tool.",
    inputSchema: new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["content"] = new JsonObject { ["type"] = "string", ["description"] = "The note to keep." },
        },
        ["required"] = new JsonArray { "content" },
    })
{
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var content = input["content"]?.GetValue<string>() ?? throw new ArgumentException("scratchpad_write_tool requires a 'content' argument.");
        Directory.CreateDirectory(workspace);
        await File.AppendAllTextAsync(Scratchpad.PathIn(workspace), content.TrimEnd() + "\n", cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText("Written to scratchpad.");
    }
}
