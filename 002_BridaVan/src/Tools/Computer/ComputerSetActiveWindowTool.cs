using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool that makes a window the agent's view by registering it as a
    ///     virtual display and selecting it.
    /// </summary>
    public sealed class ComputerSetActiveWindowTool : ComputerBaseTool
    {
        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // Registers the window as a virtual display and gets its new display id; both input
            // ids are read as long.
            int displayId = await AgentOs.SetActiveWindowAsync(
                input["process_id"]!.GetValue<long>(),
                input["window_id"]!.GetValue<long>(),
                cancellationToken
            ).ConfigureAwait(false);
            // Selecting the new display must follow registration, because the id exists only after
            // SetActiveWindowAsync returns.
            await AgentOs.SetDisplayAsync(displayId, cancellationToken).ConfigureAwait(false);
            return $"Window added as virtual display {displayId} and selected. " +
                   "Screenshots now capture only this window.";
        }
    }
}
