using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Tool to press (hold down) a keyboard key.
    /// </summary>
    public sealed class ComputerKeyboardPressedTool : ComputerBaseTool
    {
        /// <summary>
        /// Shares its input schema with the release and tap tools through KeySchema, so all three
        /// accept the same key names and modifier lists.
        /// </summary>
        public ComputerKeyboardPressedTool(IAgentOs agentOs)
            : base(
                "keyboard_pressed",
                "Press and hold a keyboard key.",
                agentOs,
                KeySchema(
                    keyDescription: "The key to press.",
                    modifiersDescription: "List of modifier keys to press along with the main key.",
                    withCount: false
                )
            )
        {
            IsCacheable = true;
        }

        /// <summary>
        /// Builds the schema shared by the key tools. Only "key" is required; "modifier_keys" may
        /// be absent. The "count" property is added only when withCount is true, which the tap tool
        /// uses.
        /// </summary>
        internal static JsonObject KeySchema(string keyDescription, string modifiersDescription, bool withCount = false)
        {
            JsonObject properties = new()
            {
                ["key"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = keyDescription,
                    ["enum"] = ComputerToolSchemas.AllKeysEnum()
                },
                ["modifier_keys"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = ComputerToolSchemas.ModifierKeysEnum()
                    },
                    ["description"] = modifiersDescription
                }
            };

            if (withCount)
            {
                // The schema's minimum of 1 does not stop the invoking code from receiving another
                // value; the tap tool passes whatever count arrives.
                properties["count"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "The number of times to tap the key. Defaults to 1",
                    ["default"] = 1,
                    ["minimum"] = 1
                };
            }

            return new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = new JsonArray("key")
            };
        }

        public override async ValueTask<ToolResult> InvokeAsync(
            JsonObject input,
            CancellationToken cancellationToken = default)
        {
            // Relies on "key" being required by the schema; a missing key throws here rather than
            // returning a message.
            string key = input["key"]!.GetValue<string>();
            // The key stays down until a matching keyboard_release call; this tool never releases
            // it.
            await AgentOs.KeyDownAsync(
                new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), cancellationToken
            ).ConfigureAwait(false);
            return $"Key {key} was pressed{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.";
        }
    }
}
