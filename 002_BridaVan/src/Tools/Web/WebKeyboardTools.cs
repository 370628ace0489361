using System.Text.Json.Nodes;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Agent tool that presses and releases one key, optionally several times, with modifiers held for
/// the duration.
/// </summary>
public sealed class WebKeyboardTapTool : WebBaseTool
{
    public WebKeyboardTapTool(IWebAgentOs agentOs)
        : base(
            name: "keyboard_tap",
            description: "Tap (press and release) a keyboard key in the browser.",
            agentOs: agentOs,
            inputSchema: ComputerKeyboardPressedTool.KeySchema(
                "The key to tap.",
                "List of modifier keys to press along with the main key.",
                includeCount: true))
    {
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        string key = input["key"]!.GetValue<string>();
        IReadOnlyList<string> modifiers = ComputerToolSchemas.ParseModifiers(input["modifier_keys"]);
        // A missing or null "count" means a single tap; values are passed through unchecked, so
        // zero or negative counts reach the OS layer as given.
        int count = input["count"]?.GetValue<int>() ?? 1;

        await AgentOs.KeyTapAsync(new Key(key), modifiers, count, cancellationToken).ConfigureAwait(false);

        // Builds " 1 time" or " 3 times"; only a count of exactly 1 stays singular.
        string countSuffix = $" {count} time{(count != 1 ? "s" : "")}";
        return await WithPageNoticesAsync(
            $"Key {key} was tapped{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}{countSuffix}.",
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Holds a key down until keyboard_release is called; pairs with WebKeyboardReleaseTool.
/// </summary>
public sealed class WebKeyboardPressedTool : WebBaseTool
{
    public WebKeyboardPressedTool(IWebAgentOs agentOs)
        : base(
            name: "keyboard_pressed",
            description: "Press and hold a keyboard key in the browser.",
            agentOs: agentOs,
            inputSchema: ComputerKeyboardPressedTool.KeySchema(
                "The key to press.",
                "List of modifier keys to press along with the main key.",
                includeCount: false))
    {
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // The schema requires "key", so the null-forgiving access throws if a caller skips
        // validation.
        string key = input["key"]!.GetValue<string>();
        IReadOnlyList<string> modifiers = ComputerToolSchemas.ParseModifiers(input["modifier_keys"]);
        await AgentOs.KeyDownAsync(new Key(key), modifiers, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(
            $"Key {key} is now pressed{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.",
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Releases a key held by keyboard_pressed, together with the listed modifiers.
/// </summary>
public sealed class WebKeyboardReleaseTool : WebBaseTool
{
    public WebKeyboardReleaseTool(IWebAgentOs agentOs)
        : base(
            name: "keyboard_release",
            description: "Release a keyboard key in the browser.",
            agentOs: agentOs,
            inputSchema: ComputerKeyboardPressedTool.KeySchema(
                "The key to release.",
                "List of modifier keys to release along with the main key.",
                includeCount: false))
    {
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        string key = input["key"]!.GetValue<string>();
        IReadOnlyList<string> modifiers = ComputerToolSchemas.ParseModifiers(input["modifier_keys"]);
        await AgentOs.KeyUpAsync(new Key(key), modifiers, cancellationToken).ConfigureAwait(false);
        return await WithPageNoticesAsync(
            $"Key {key} was released{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.",
            cancellationToken).ConfigureAwait(false);
    }
}
