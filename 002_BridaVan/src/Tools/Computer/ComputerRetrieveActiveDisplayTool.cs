using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to retrieve the currently active display on the computer.
    /// </summary>
    public sealed class ComputerRetrieveActiveDisplayTool : ComputerBaseTool
    {
        public ComputerRetrieveActiveDisplayTool(IAgentOs agentOs)
            : base(
                "retrieve_active_display",
                """
                Retrieve the currently active display on the currently active Agent
                OS target computer. The display is used to take screenshots and
                perform actions. The result is prefixed with the active target
                computer's id so it is clear which computer the display belongs to.
                """,
                agentOs,
                inputSchema: null
            )
        {
            IsCacheable = true;
        }

        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // The id is read before awaiting the display, so a target switch during the await
            // would still show the earlier id.
            string targetId = AgentOs.GetCurrentComputerTargetId();
            DisplayInfo display = await AgentOs.GetActiveDisplayAsync(cancellationToken).ConfigureAwait(false);
            // The result has the same prefix format as list_displays, so both outputs can be
            // matched by the same display id.
            return $"[Computer '{targetId}']: " + new JsonObject
            {
                ["id"] = display.Id,
                ["name"] = display.Name
            }.ToJsonString();
        }
    }
}
