using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Tools.Computer;
using System.Text.Json.Nodes;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Counterpart of keyboard_press: the same key and modifiers should be sent here to end a held key.
/// </summary>
public sealed record KeyboardReleaseCapability(AgentOSClient Client, AgentOSSession Session)
    : Capability("keyboard_release")
{
    public override JsonNode InputSchema => SchemaUtil.KeyboardSchema();

    public override async Task<CapabilityResult> InvokeAsync(JsonNode args)
    {
        // Must parse exactly like the press action, or a release may not match its press.
        var (key, _) = SchemaUtil.ReadKey(args);
        await Client.KeyUpAsync(new Key(key), ComputerToolSchemas.ParseModifiers(args["modifiers"]));
        return new CapabilityResult();
    }
}
