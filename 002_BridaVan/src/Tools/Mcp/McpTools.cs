using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;

namespace BridaVan.Tools.Mcp;

/// <summary>
/// Creates agent <see cref="Tool"/>s from a connected MCP client session.
/// </summary>
public static class McpTools
{
    /// <summary>
    /// Lists the tools available on <paramref name="client"/> and wraps each one as an agent
    /// <see cref="Tool"/> whose calls are forwarded to the MCP server.
    /// </summary>
    /// <param name="client">A connected MCP client session.</param>
    /// <param name="namePrefix">An optional prefix prepended to every MCP tool name.</param>
    /// <param name="logger">A logger for surfaced MCP content; logging is disabled when <c>null</c>.</param>
    /// <param name="cancellationToken">Per-request cancellation; applies to listing tools only.</param>
    public static async Task<IReadOnlyList<Tool>> CreateAsync(
        McpClient client,
        string? namePrefix = null,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        // Creates one adapter per remote tool; names are not checked for duplicates.
        ArgumentNullException.ThrowIfNull(client);

        ILogger effectiveLogger = logger ?? NullLogger.Instance;
        // Cancellation applies only to this listing, not to later tool calls.
        IList<McpClientTool> remoteTools = await client.ListToolsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        List<Tool> tools = [];
        tools.AddRange(remoteTools.Select(tool => new McpToolAdapter(client, tool.ProtocolTool, namePrefix, effectiveLogger)));

        return tools;
    }
}
