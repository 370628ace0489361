using System.Text.Json.Nodes;
using BridaVan.Drivers.AgentOS;

namespace BridaVan.Drivers.Web;

/// <summary>
/// Button defaults to "left" and count to 1 when absent; with no required keys, an empty or null
/// argument object is valid.
/// </summary>
public sealed record WebClickCapability(WebBrowserDriver Driver) : Capability("click")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new[] { ("button", SchemaUtil.EnumSchema("left", "middle", "right")),
                ("count", SchemaUtil.IntSchema()) },
        required: null);

    public override CapabilityResult Invoke(JsonNode? args)
    {
        // A key holding the wrong JSON type makes GetValue throw rather than fall back to the
        // default.
        Driver.Click(args?["button"]?.GetValue<string>() ?? "left",
            args?["count"]?.GetValue<int>() ?? 1);
        return new CapabilityResult();
    }
}

public sealed record WebMouseDownCapability(WebBrowserDriver Driver) : Capability("mouse_down")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new[] { ("button", SchemaUtil.EnumSchema("left", "middle", "right")) },
        required: null);

    public override CapabilityResult Invoke(JsonNode? args)
    {
        Driver.MouseDown(args?["button"]?.GetValue<string>() ?? "left");
        return new CapabilityResult();
    }
}

public sealed record WebMouseUpCapability(WebBrowserDriver Driver) : Capability("mouse_up")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new[] { ("button", SchemaUtil.EnumSchema("left", "middle", "right")) },
        required: null);

    public override CapabilityResult Invoke(JsonNode? args)
    {
        Driver.MouseUp(args?["button"]?.GetValue<string>() ?? "left");
        return new CapabilityResult();
    }
}

public sealed record WebTypeCapability(WebBrowserDriver Driver) : Capability("type")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new[] { ("text", SchemaUtil.StringSchema()),
                ("typing_speed", SchemaUtil.IntSchema()) },
        required: new[] { "text" });

    public override CapabilityResult Invoke(JsonNode? args)
    {
        // An absent text types an empty string instead of failing; typing_speed falls back to 0.
        Driver.TypeText(args?["text"]?.GetValue<string>() ?? "",
            args?["typing_speed"]?.GetValue<int>() ?? 0);
        return new CapabilityResult();
    }
}

public sealed record WebKeyboardTapCapability(WebBrowserDriver Driver) : Capability("keyboard_tap")
{
    public override JsonNode InputSchema => SchemaUtil.KeyboardSchema();

    public override CapabilityResult Invoke(JsonNode? args)
    {
        var (key, mods) = SchemaUtil.ReadKey(args);
        // Absent modifiers become an empty array, so the driver never receives null.
        Driver.KeyboardTap(key, mods ?? Array.Empty<string>());
        return new CapabilityResult();
    }
}

public sealed record WebGotoCapability(WebBrowserDriver Driver) : Capability("goto")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        new[] { ("url", SchemaUtil.StringSchema()) }, required: new[] { "url" });

    public override CapabilityResult Invoke(JsonNode? args)
    {
        // Unlike the other actions, goto has no fallback: an absent url throws ArgumentException
        // before the driver is called.
        Driver.Goto(args?["url"]?.GetValue<string>()
            ?? throw new ArgumentException("url is required"));
        return new CapabilityResult();
    }
}
