using System.Collections.Concurrent;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Creates AgentOS connections (<see cref="AgentOSClient"/>): same host, same port and same
/// controller path share one pool key.
/// </summary>
/// <param name="create">
/// Builds an <see cref="AgentOSClient"/> from host, port and whether to use a proxy; the last
/// argument is the profile's <c>useProxy</c> for unpooled clients.
/// </param>
public sealed class AgentOSClientFactory(
    Func<string, int, bool, AgentOSClient>? create = null)
    : IClientFactory
{
    private readonly Func<string, int, bool, AgentOSClient> _create
        = create ?? ((host, port, _) => new AgentOSClient(host, port));

    public bool Supports(DeviceProfile profile)
    {
        var c = profile.Client;
        return c is AgentOSClientSpec or CompanionClientSpec;
    }

    public string PoolKey(DeviceProfile profile)
    {
        // Companion keys use the profile id, so companion profiles never share a client. Other
        // keys include the controller path, so the same host and port with different controllers
        // get separate clients.
        return profile.Client is CompanionClientSpec companion
            ? $"companion:{profile.Id}:{companion.ControllerPort}"
            : $"agent-os:{Spec(profile).Host}:{Spec(profile).Port}:{Spec(profile).ControllerPath}";
    }

    public Client Create(DeviceProfile profile, bool pooled)
    {
        if (profile.Client is CompanionClientSpec companion)
        {
            // The companion's controller is reached on this machine, at its controller port.
            return _create("localhost", companion.ControllerPort, false);
        }

        var spec = Spec(profile);
        // A proxy is used only for unpooled clients; pooled clients are shared across profiles, so
        // one profile's proxy setting must not apply to all.
        var client = _create(spec.Host, spec.Port, !pooled && spec.UseProxy);
        client.ControllerPath = spec.ControllerPath;
        return client;
    }

    private static AgentOSClientSpec Spec(DeviceProfile profile)
    {
        // Direct cast: callers must have ruled out companion specs, or this throws
        // InvalidCastException.
        return (AgentOSClientSpec)profile.Client;
    }
}
