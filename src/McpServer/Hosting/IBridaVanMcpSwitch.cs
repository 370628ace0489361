namespace BridaVan.McpServer.Hosting;

/// <summary>
/// Whether the MCP endpoint is enabled.
/// </summary>
public interface IBridaVanMcpSwitch
{
	/// <summary>
	/// Checked asynchronously, so the answer may change between calls.
	/// </summary>
	Task<bool> IsOnAsync(CancellationToken cancellationToken = default);
}
