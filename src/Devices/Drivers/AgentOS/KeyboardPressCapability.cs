using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Tools.Computer;
using System.Text.Json.Nodes;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Exposes "keyboard_press" for the bound session; press and release share one schema and key
/// parser, so the two actions accept identical input.
/// </summary>
public sealed record KeyboardPressCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("keyboard_press")
{
    public override JsonNode InputSchema => SchemaUtil.KeyboardSchema();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        var (key, _) = SchemaUtil.ReadKey(args);
        // The result carries no data; awaiting lets a client failure surface to the caller instead
        // of an empty success.
        await Client.KeyDownAsync(new Key(key), ComputerToolSchemas.ParseModifiers(args["modifiers"]));
        return new CapabilityResult();
    }
}
