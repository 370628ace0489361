using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to list all the registered Agent OS target computers.
    /// </summary>
    public sealed class ComputerListAgentOsTargetComputersTool : ComputerBaseTool
    {
        public ComputerListAgentOsTargetComputersTool(IAgentOs agentOs)
            : base(
                "list_agent_os_target_computers",
                """
                List all the registered Agent OS target computers that the agent
                can route actions to. Each target computer has a unique
                `computer_id` that can be used to switch between them.
                """,
                agentOs,
                inputSchema: null
            )
        {
        }

        /// <summary>
        /// Synchronous, because DescribeAgentOsTargetComputers returns its entries directly.
        /// </summary>
        public override ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            var snapshot = AgentOs.DescribeAgentOsTargetComputers();
            // One entry per line; an empty collection gives an empty string.
            return ValueTask.FromResult<ToolResult>(string.Join("\n", snapshot));
        }
    }
}
