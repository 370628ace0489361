using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;

namespace BridaVan.Tools.Mcp
{
    /// <summary>
    /// Exposes a tool of a connected <see cref="McpClient"/> as a local <see cref="Tool"/>.
    /// Invoking the tool proxies the call to the MCP server.
    /// </summary>
    public sealed class McpToolAdapter : Tool
    {
        private readonly McpClient _client;
        private readonly string _mcpToolName;
        private readonly ILogger _logger;

        /// <summary>
        /// Only the local name gets the prefix. The server is still called with the original name.
        /// The schema is converted once, here.
        /// </summary>
        internal McpToolAdapter(McpClient client, ModelContextProtocol.Protocol.Tool tool, string? namePrefix, ILogger logger)
            : base(
                (namePrefix ?? "") + tool.Name,
                tool.Description ?? "",
                McpSchemaConverter.ConvertInputSchema(tool.Name, tool.InputSchema, logger))
        {
            _client = client;
            _mcpToolName = tool.Name;
            _logger = logger;
        }

        public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
        {
            var result = await _client.CallToolAsync(_mcpToolName, ToArguments(input), cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return new ToolResult
            {
                Content = McpContentConverter.ToContentBlocks(Name, result.Content, _logger),
                IsError = result.IsError == true,
            };
        }

        /// <summary>
        /// JSON nulls pass through as null. Every other value becomes a standalone JsonElement.
        /// </summary>
        internal static Dictionary<string, object?> ToArguments(JsonObject input)
        {
            var arguments = new Dictionary<string, object?>();
            foreach (var (name, node) in input)
            {
                arguments[name] = node is null ? null : ToElement(node);
            }

            return arguments;
        }

        private static JsonElement ToElement(JsonNode node)
        {
            using var document = JsonDocument.Parse(node.ToJsonString());
            // Clone because the document is disposed on return.
            return document.RootElement.Clone();
        }
    }
}
