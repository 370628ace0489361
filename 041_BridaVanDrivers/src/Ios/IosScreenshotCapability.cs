using System.Text.Json.Nodes;
using BridaVan.Drivers.AgentOS;

namespace BridaVan.Drivers.Ios;

/// <summary>Capture the simulator as a PNG.</summary>
public sealed record IosScreenshotCapability(IosSimulatorDriver Driver)
    : Capability("screenshot")
{
    public override JsonNode InputSchema => SchemaUtil.EmptyObject();

    /// <summary>
    /// Returns the PNG as Base64; throws InvalidOperationException while the simulator isn't
    /// connected.
    /// </summary>
    public override CapabilityResult Invoke(JsonNode? args) => new(
        Base64: Convert.ToBase64String(Driver.Screenshot()));
}
