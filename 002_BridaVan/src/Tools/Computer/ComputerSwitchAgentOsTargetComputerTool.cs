using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to switch the active Agent OS target computer given its `computer_id`.
    /// </summary>
    public sealed class ComputerSwitchAgentOsTargetComputerTool : ComputerBaseTool
    {
        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // A missing "computer_id" throws here.
            string computerId = input["computer_id"]!.GetValue<string>();
            SwitchTargetResult result =
                await AgentOs.SwitchAgentOsTargetComputerAsync(
                    computerId,
                    cancellationToken
                ).ConfigureAwait(false);
            // The text sent to the model is whatever SwitchTargetResult.ToString produces.
            return result.ToString();
        }
    }
}
