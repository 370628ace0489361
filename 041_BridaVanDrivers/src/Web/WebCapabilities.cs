using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Drivers.AgentOS;

namespace BridaVan.Drivers.Web;

public static class WebCapabilities
{
    /// <summary>
    /// Each call builds new capability instances, and Targets calls this on every read.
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
    /// <summary>
    /// Takes no arguments; args are ignored.
    /// </summary>
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    /// <summary>
    /// The screenshot's PNG bytes are returned base64-encoded.
    /// </summary>
    public override CapabilityResult Invoke(JsonNode? args) =>
        new(Image: Convert.ToBase64String(Driver.Screenshot()));
}

public sealed record WebMouseMoveCapability(WebBrowserDriver Driver) : Capability("mouse_move")
{
    public override JsonNode InputSchema => SchemaUtil.Object(
        [("x", SchemaUtil.IntSchema()), ("y", SchemaUtil.IntSchema())], ["x", "y"]);

    public override CapabilityResult Invoke(JsonNode? args)
    {
        // Both coordinates are read from args before the driver is called.
        Driver.MouseMove(SchemaUtil.RequireInt(args, "x"), SchemaUtil.RequireInt(args, "y"));
        return new CapabilityResult();
    }
}
