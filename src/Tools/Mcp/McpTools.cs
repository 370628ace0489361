using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;

namespace BridaVan.Tools.Mcp
{
    public static class McpTools
    {
        /// <summary>
        /// Lists the tools exposed by a connected MCP server as local <see cref="Tool"/>s, so they
        /// can be appended to the tool execution loop or filtered by <see cref="Tool.Name"/> (e.g. to
        /// allow read-only tools but keep destructive ones disabled).
        /// </summary>
        /// <param name="namePrefix">Optional prefix applied to every tool name (not to the name passed to the MCP server).</param>
        public static async Task<IReadOnlyList<Tool>> CreateAsync(
            McpClient client,
            string? namePrefix = null,
            Microsoft.Extensions.Logging.ILogger? logger = null,
            CancellationToken cancellationToken = default)
        {
            // A null client throws before any server call.
            ArgumentNullException.ThrowIfNull(client);
            // Without a logger, conversion warnings are discarded.
            var effectiveLogger = logger ?? NullLogger.Instance;
            var tools = await client.ListToolsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // Materialized so each adapter, and its schema conversion, is built once. Duplicate
            // names after prefixing are not checked.
            return tools
                .Select(tool => new McpToolAdapter(client, tool.ProtocolTool, namePrefix, effectiveLogger))
                .ToList();
        }
    }
}
