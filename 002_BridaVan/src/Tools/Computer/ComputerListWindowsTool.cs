using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to list the top-level windows of the computer.
    /// </summary>
    public sealed class ComputerListWindowsTool : ComputerBaseTool
    {
        /// <summary>
        /// Not marked cacheable, unlike the display tools, so every call lists the windows that are
        /// open right now.
        /// </summary>
        public ComputerListWindowsTool(IAgentOs agentOs)
            : base(
                "list_windows",
                """
                List the top-level windows currently open on the active Agent OS
                target computer, each with its `process_id`, `process_name`,
                `window_id`, and `title`. Use `set_active_window` with a
                `process_id`/`window_id` pair from this list to scope screenshots
                and actions to that single window.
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
            // Both process_id and window_id are kept because set_active_window needs the pair.
            JsonArray windowsJson = [
                .. (await AgentOs.ListWindowsAsync(cancellationToken).ConfigureAwait(false))
                    .Select(w => new JsonObject
                    {
                        ["process_id"] = w.ProcessId,
                        ["process_name"] = w.ProcessName,
                        ["window_id"] = w.WindowId,
                        ["title"] = w.Title
                    })
            ];
            // Uses the same target prefix and "data" wrapper as list_displays.
            return $"[Computer '{targetId}']: " + new JsonObject
            {
                ["data"] = windowsJson
            }.ToJsonString();
        }
    }
}
