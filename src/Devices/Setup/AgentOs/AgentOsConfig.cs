using System.ComponentModel;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Devices.Setup.AgentOs;

/// <summary>
/// AgentOS, the remote device controller the SDK runs through. Its section is <c>agentOs</c>;
/// the controller path can also come from <c>BRIDAVAN_CONTROLLER_PATH</c>.
/// </summary>
[ConfigKey("agentOs")]
[Scopes(PersistenceScope.Machine, PersistenceScope.User, Default = PersistenceScope.User)]
public sealed record AgentOsConfig : IConfigPart<SetupConfig>
{
    /// The AgentOS Controller to start for a desktop on this computer.
    [Env("BRIDAVAN_CONTROLLER_PATH", null)]
    [Description("The AgentOS Controller to start for a desktop on this computer.")]
    public string? ControllerPath
    {
        // Reads give back exactly what init stored, so a set value is never empty, whitespace or
        // padded; callers can treat null as the only "not set" case.
        get;
        /// Normalises the stored string, so "set" always means a non-null row: empty or
        /// whitespace becomes null, anything else is trimmed.
        init => field = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
