using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to tap (press and release) a keyboard key.
    /// </summary>
    public sealed class ComputerKeyboardTapTool : ComputerBaseTool
    {
        /// <summary>
        /// The only key tool built with withCount true, so its schema alone carries the "count"
        /// property.
        /// </summary>
        public ComputerKeyboardTapTool(IAgentOs agentOs)
            : base(
                "keyboard_tap",
                "Tap (press and release) a keyboard key.",
                agentOs,
                ComputerKeyboardPressedTool.KeySchema(
                    keyDescription: "The key to tap.",
                    modifiersDescription: "List of modifier keys to press along with the main key.",
                    withCount: true
                )
            )
        {
            IsCacheable = true;
        }

        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            string key = input["key"]!.GetValue<string>();
            // An absent "count" defaults to 1, matching the schema default. A value of 0 or a
            // negative value is not rejected here.
            int count = input["count"]?.GetValue<int>() ?? 1;
            await AgentOs.KeyTapAsync(
                new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), count, cancellationToken
            ).ConfigureAwait(false);
            // Pluralises the message, e.g. count 1 gives " 1 time" and count 3 gives " 3 times".
            string times = $" {count} time{(count != 1 ? "s" : "")}";
            return
                $"Key {key} was tapped{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}{times}.";
        }
    }
}
