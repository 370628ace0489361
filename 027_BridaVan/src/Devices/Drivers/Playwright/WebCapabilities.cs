using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
/// Builds the agentOS capability set for a <see cref="WebBrowserDriver"/>.
/// </summary>
public static class WebCapabilities
{
    /// <summary>
    /// Returns a new list on each call. Every capability holds the same driver instance.
    /// </summary>
    public static IReadOnlyList<Capability> Build(WebBrowserDriver driver) =>
    [
        new WebScreenshotCapability(driver),
        new WebMouseMoveCapability(driver),
        new WebClickCapability(driver),
        new WebMouseDownCapability(driver),
        new WebMouseUpCapability(driver),
        new WebTypeCapability(driver),
        new WebKeyboardTapCapability(driver),
        new WebGotoCapability(driver),
    ];
}

public sealed record WebScreenshotCapability(WebBrowserDriver Driver) : Capability("screenshot")
{
    public override JsonNode? InputSchema => SchemaUtil.EmptyObject();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        var png = await Driver.ScreenshotAsync();
        // Screenshot bytes are returned base64-encoded in the second result slot.
        return new CapabilityResult(null, Convert.ToBase64String(png), false);
    }
}

public sealed record WebMouseMoveCapability(WebBrowserDriver Driver) : Capability("mouse_move")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("x", SchemaUtil.IntSchema()), ("y", SchemaUtil.IntSchema())],
        ["x", "y"]);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Both coordinates are mandatory here, unlike click, which falls back to defaults for
        // missing fields.
        await Driver.MouseMoveAsync(SchemaUtil.RequireInt(args, "x"), SchemaUtil.RequireInt(args, "y"));
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebClickCapability(WebBrowserDriver Driver) : Capability("click")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("button", SchemaUtil.EnumSchema("left", "middle", "right")), ("count", SchemaUtil.IntSchema())],
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // When fields are missing, the click is a single left click. The button string is passed
        // through unchecked, so any validation happens in the driver.
        var button = args?["button"]?.GetValue<string>() ?? "left";
        // A present but non-integer count makes GetValue throw instead of falling back to 1.
        var count = args?["count"]?.GetValue<int>() ?? 1;
        await Driver.ClickAsync(button, count);
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebMouseDownCapability(WebBrowserDriver Driver) : Capability("mouse_down")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("button", SchemaUtil.EnumSchema("left", "middle", "right"))],
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        await Driver.MouseDownAsync(args?["button"]?.GetValue<string>() ?? "left");
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebMouseUpCapability(WebBrowserDriver Driver) : Capability("mouse_up")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("button", SchemaUtil.EnumSchema("left", "middle", "right"))],
        null);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        await Driver.MouseUpAsync(args?["button"]?.GetValue<string>() ?? "left");
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebTypeCapability(WebBrowserDriver Driver) : Capability("type")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("text", SchemaUtil.StringSchema()), ("typing_speed", SchemaUtil.IntSchema())],
        ["text"]);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // The schema marks text as required, but a missing value here becomes an empty string
        // rather than an error.
        var text = args?["text"]?.GetValue<string>() ?? "";
        // When typing_speed is absent, 0 is passed to the driver.
        var typingSpeed = args?["typing_speed"]?.GetValue<int>() ?? 0;
        await Driver.TypeTextAsync(text, typingSpeed);
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebKeyboardTapCapability(WebBrowserDriver Driver) : Capability("keyboard_tap")
{
    public override JsonNode? InputSchema => SchemaUtil.KeyboardSchema();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        var (key, modifiers) = SchemaUtil.ReadKey(args);
        // A null modifier list is normalised to an empty one before it reaches the driver.
        await Driver.KeyboardTapAsync(key, modifiers ?? []);
        return new CapabilityResult(null, null, false);
    }
}

public sealed record WebGotoCapability(WebBrowserDriver Driver) : Capability("goto")
{
    public override JsonNode? InputSchema => SchemaUtil.Object(
        [("url", SchemaUtil.StringSchema())],
        ["url"]);

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // A missing url throws ArgumentException, not DeviceArgumentException, unlike the
        // input-mapping errors.
        var url = args?["url"]?.GetValue<string>()
            ?? throw new ArgumentException("url is required");
        await Driver.GotoAsync(url);
        return new CapabilityResult(null, null, false);
    }
}
