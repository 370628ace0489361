using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace BridaVan.Tools.Mcp;

/// <summary>
/// A <see cref="Tool"/> backed by a remote MCP tool, invoked over an MCP client session.
/// </summary>
public sealed class McpToolAdapter : Tool
{
    private readonly McpClient _client;
    private readonly string _mcpToolName;
    private readonly ILogger _logger;

    internal McpToolAdapter(McpClient client, ModelContextProtocol.Protocol.Tool tool, string? namePrefix, ILogger logger)
        : base(
            name: (namePrefix ?? "") + tool.Name,
            description: tool.Description ?? "",
            inputSchema: McpSchemaConverter.ConvertInputSchema(tool.Name, tool.InputSchema, logger))
    {
        _client = client;
        _mcpToolName = tool.Name;
        _logger = logger;
    }

    /// <summary>
    /// Calls the remote tool under its unprefixed name; a null IsError counts as success.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        CallToolResult result = await _client.CallToolAsync(
                name: _mcpToolName,
                arguments: ToArguments(input),
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return new ToolResult
        {
            Content = McpContentConverter.ToContentBlocks(Name, result.Content, _logger),
            IsError = result.IsError == true,
        };
    }

    /// <summary>
    /// JSON null values stay null; other values become independent JsonElements.
    /// </summary>
    internal static Dictionary<string, object?> ToArguments(JsonObject input)
    {
        Dictionary<string, object?> arguments = [];
        foreach ((string key, JsonNode? node) in input)
        {
            arguments[key] = node is null ? null : ToElement(node);
        }

        return arguments;
    }

    private static JsonElement ToElement(JsonNode node)
    {
        using JsonDocument document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }
}
