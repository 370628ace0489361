using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using System.Text.Json.Nodes;

namespace BridaVan.Devices.Drivers.Adb;

public sealed record AndroidScreenshotCapability(AndroidDeviceDriver Driver) : Capability("screenshot")
{
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    /// <summary>
    /// Ignores args; the schema is an empty object.
    /// </summary>
    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        var bytes = await Driver.ScreenshotAsync();
        // Raw image bytes become base64 so the result can travel as JSON text.
        return new CapabilityResult(Base64Image: Convert.ToBase64String(bytes));
    }
}
