using System.Threading;
using System.Threading.Tasks;
using BridaVan.AppData.Mcp;
using BridaVan.McpServer.Hosting;
using BridaVan.Run.Headless;

namespace BridaVan.Cli.Commands.Mcp;

/// <summary>
/// The switch of the machine: whether the MCP server answers at all, read from the machine's
/// configuration.
/// </summary>
internal sealed class CliMcpSwitch(CliConfiguration configuration) : IBridaVanMcpSwitch
{
  /// <summary>Whether the switch is on.</summary>
  public async Task<bool> IsOnAsync(CancellationToken cancellationToken = default)
  {
    // The part is read again on every call, so a configuration change takes effect without a
    // restart.
    BridaVan.AppData.Mcp.BridaVanMcpConfig value = await configuration.PartAsync<BridaVanMcpConfig>().ConfigureAwait(false);
    return value.Enabled;
  }
}
