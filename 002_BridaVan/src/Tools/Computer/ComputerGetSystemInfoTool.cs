using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to get the system information of the computer.
    /// </summary>
    public sealed class ComputerGetSystemInfoTool : ComputerBaseTool
    {
        /// <summary>
        /// The tool name ends in "_tool" unlike the others; callers must use it exactly as written.
        /// </summary>
        public ComputerGetSystemInfoTool(IAgentOs agentOs)
            : base(
                "get_system_info_tool",
                """
                Get the system information of the currently active Agent OS target
                computer. This tool returns the system information as a JSON object
                prefixed with the active target computer's id so it is clear which
                computer the info belongs to.
                The JSON object contains the following fields:
                - platform: The operating system platform.
                - label: The operating system label.
                - version: The operating system version.
                - architecture: The operating system architecture.
                """,
                agentOs,
                inputSchema: null
            )
        {
        }

        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            string targetId = AgentOs.GetCurrentComputerTargetId();
            // The system info is fetched after the target id is read, so the prefix names the
            // target active at the start of the call.
            SystemInfo infos = await AgentOs.GetSystemInfoAsync(cancellationToken).ConfigureAwait(false);
            // Only these four fields are serialised, matching the list given in the tool
            // description.
            string info = new JsonObject
            {
                ["platform"] = infos.Platform,
                ["label"] = infos.Label,
                ["version"] = infos.Version,
                ["architecture"] = infos.Architecture
            }.ToJsonString();
            // Uses the same "[Computer 'id']: " prefix as the other info tools.
            return $"[Computer '{targetId}']: {info}";
        }
    }
}
