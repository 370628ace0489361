using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to release a keyboard key.
    /// </summary>
    public sealed class ComputerKeyboardReleaseTool : ComputerBaseTool
    {
        /// <summary>
        /// Uses the same schema as keyboard_pressed, so any key that can be pressed can also be
        /// named here to be released.
        /// </summary>
        public ComputerKeyboardReleaseTool(IAgentOs agentOs)
            : base(
                "keyboard_release",
                "Release a keyboard key.",
                agentOs,
                ComputerKeyboardPressedTool.KeySchema(
                    keyDescription: "The key to release.",
                    modifiersDescription: "List of modifier keys to release along with the main key.",
                    withCount: false
                )
            )
        {
            IsCacheable = true;
        }

        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // A missing "key" throws, because the schema marks it required.
            string key = input["key"]!.GetValue<string>();
            // Modifiers passed here are released along with the main key, which should mirror
            // those given to the earlier press.
            await AgentOs.KeyUpAsync(
                new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), cancellationToken
            ).ConfigureAwait(false);
            return $"Key {key} was released{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.";
        }
    }
}
