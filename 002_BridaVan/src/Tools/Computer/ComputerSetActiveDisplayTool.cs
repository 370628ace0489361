using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to set the active display on the computer.
    /// </summary>
    public sealed class ComputerSetActiveDisplayTool : ComputerBaseTool
    {
        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // A missing "display_id" throws here. The id comes from list_displays or from
            // set_active_window.
            await AgentOs.SetDisplayAsync(input["display_id"]!.GetValue<int>(), cancellationToken)
                .ConfigureAwait(false);
            // Returns an empty result on success; failures surface as exceptions.
            return ToolResult.Empty;
        }
    }
}
