using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to get the `computer_id` of the currently active Agent OS target computer.
    /// </summary>
    public sealed class ComputerGetCurrentComputerTargetIdTool : ComputerBaseTool
    {
        /// <summary>
        /// Marked cacheable even though a switch of target changes its answer.
        /// </summary>
        public ComputerGetCurrentComputerTargetIdTool(IAgentOs agentOs)
            : base(
                "get_current_computer_target_id",
                """
                Return the `computer_id` of the currently active Agent OS target
                computer that agent-os actions are routed to.
                """,
                agentOs,
                inputSchema: null
            )
        {
            IsCacheable = true;
        }

        public override ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // Passes throwException true so that a missing active target raises an error instead
            // of returning an id.
            string computerId = AgentOs.GetCurrentComputerTargetId(throwException: true);
            return ValueTask.FromResult<ToolResult>(computerId);
        }
    }
}
