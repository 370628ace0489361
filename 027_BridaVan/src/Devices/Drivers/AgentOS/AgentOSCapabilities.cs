using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// <c>screenshot</c> for an AgentOS desktop — grabs the VM's active display and
/// returns the PNG bytes base64-encoded, which is how a PNG travels as a
/// <see cref="CapabilityResult.Image"/>.
/// </summary>
public sealed record ScreenshotCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("screenshot")
{
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Only the client's active display is captured, not every display of the session.
        var png = await Client.CaptureScreenAsync(Session, Client.ActiveDisplay);
        return new CapabilityResult(Image: Convert.ToBase64String(png));
    }
}

/// <summary>
/// <c>mouse_move</c> — move the cursor to absolute coordinates on the active display.
/// </summary>
public sealed record MouseMoveCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("mouse_move")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new (string, JsonNode)[]
        {
            ("x", SchemaUtil.IntSchema()),
            ("y", SchemaUtil.IntSchema())
        },
        new[] { "x", "y" });

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Both coordinates are required and absolute on the active display, so relative offsets
        // must be resolved by the caller.
        var x = SchemaUtil.RequireInt(args, "x");
        var y = SchemaUtil.RequireInt(args, "y");
        await Client.MouseMoveAsync(Session, x, y);
        return new CapabilityResult();
    }
}

/// <summary>
/// <c>click</c> — click a mouse button <c>count</c> times at the pointer's current
/// position (move first).
/// </summary>
public sealed record ClickCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("click")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new (string, JsonNode)[]
        {
            ("button", SchemaUtil.EnumSchema("left", "middle", "right")),
            ("count", SchemaUtil.IntSchema())
        },
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // A missing or null "button" falls back to left; any other string makes ParseButton throw
        // ArgumentException.
        var button = ParseButton(args?["button"]?.GetValue<string>() ?? "left");
        // A missing "count" means one click; the value is passed to the client as given, with no
        // range check here.
        var count = args?["count"]?.GetValue<int>() ?? 1;
        await Client.ClickAsync(Session, button, count);
        return new CapabilityResult();
    }

    /// <summary>
    /// Shared by click, mouse_down and mouse_up so all three accept the same three names, matched
    /// case-sensitively.
    /// </summary>
    internal static MouseButton ParseButton(string s) => s switch
    {
        "left" => MouseButton.Left,
        "middle" => MouseButton.Middle,
        "right" => MouseButton.Right,
        _ => throw new ArgumentException($"Unknown mouse button: {s}")
    };
}

/// <summary>
/// <c>mouse_down</c> — press a button without releasing.
/// </summary>
public sealed record MouseDownCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("mouse_down")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new (string, JsonNode)[]
        {
            ("button", SchemaUtil.EnumSchema("left", "middle", "right"))
        },
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // A press with no matching mouse_up leaves the button held on the remote side.
        var button = ClickCapability.ParseButton(args?["button"]?.GetValue<string>() ?? "left");
        await Client.MouseDownAsync(Session, button);
        return new CapabilityResult();
    }
}

/// <summary>
/// <c>mouse_up</c> — release a button.
/// </summary>
public sealed record MouseUpCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("mouse_up")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new (string, JsonNode)[]
        {
            ("button", SchemaUtil.EnumSchema("left", "middle", "right"))
        },
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Defaults to left like mouse_down, so a bare mouse_down then mouse_up pair releases the
        // same button.
        var button = ClickCapability.ParseButton(args?["button"]?.GetValue<string>() ?? "left");
        await Client.MouseUpAsync(Session, button);
        return new CapabilityResult();
    }
}

/// <summary>
/// <c>type</c> — type a string at <c>typing_speed</c> (default <c>50</c>).
/// </summary>
public sealed record TypeCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("type")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new (string, JsonNode)[]
        {
            ("text", SchemaUtil.StringSchema()),
            ("typing_speed", SchemaUtil.IntSchema())
        },
        new[] { "text" });

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        var text = SchemaUtil.RequireString(args, "text");
        // Defaults to 50 when "typing_speed" is absent; the text itself is required and passed
        // through unchanged.
        var speed = args?["typing_speed"]?.GetValue<int>() ?? 50;
        await Client.TypeAsync(Session, text, speed);
        return new CapabilityResult();
    }
}

/// <summary>
/// <c>keyboard_tap</c> — tap a key, with optional modifiers.
/// </summary>
public sealed record KeyboardTapCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("keyboard_tap")
{
    public override JsonNode InputSchema => SchemaUtil.KeyboardSchema();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Key and modifiers are read by the same helper that builds the schema, keeping parsing
        // and schema in step.
        var (key, modifiers) = SchemaUtil.ReadKey(args);
        await Client.KeyboardTapAsync(Session, key, modifiers);
        return new CapabilityResult();
    }
}
