using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>
/// <c>screenshot</c> for an iOS simulator — takes a PNG of the simulator screen
/// and returns it base64-encoded.
/// </summary>
public sealed record IosScreenshotCapability(IosSimulatorDriver Driver)
    : Capability("screenshot")
{
    /// <summary>
    /// No arguments are read, so the schema is an empty object and any args passed in are ignored.
    /// </summary>
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // The driver returns raw PNG bytes; base64 is how an image travels in a CapabilityResult.
        var png = await Driver.ScreenshotAsync();
        return new CapabilityResult(Base64Image: Convert.ToBase64String(png));
    }
}
