using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to list all the available displays on the computer.
    /// </summary>
    public sealed class ComputerListDisplaysTool : ComputerBaseTool
    {
        public ComputerListDisplaysTool(IAgentOs agentOs)
            : base(
                "list_displays",
                """
                List all the available displays on the currently active Agent OS
                target computer. The result is prefixed with the active target
                computer's id so it is clear which computer the displays belong to.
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
            // The id is read before the listing call, so the prefix names the target that was
            // active when the call began.
            string targetId = AgentOs.GetCurrentComputerTargetId();
            // Only id and name are exposed to the model; other display fields are left out.
            JsonArray displaysJson = [
                .. (await AgentOs.ListDisplaysAsync(cancellationToken).ConfigureAwait(false))
                    .Select(d => new JsonObject
                    {
                        ["id"] = d.Id,
                        ["name"] = d.Name
                    })
            ];
            // The prefix tells the model which computer the list belongs to, e.g. "[Computer 'a']:
            // {"data":[...]}". An empty list gives "data":[].
            return $"[Computer '{targetId}']: " + new JsonObject
            {
                ["data"] = displaysJson
            }.ToJsonString();
        }
    }
}
