using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>A session on the computer: who is logged in and how it may be used.</summary>
public sealed class UserSession
{
    /// <summary>
    /// How the session is obtained.
    /// </summary>
    public required IUserSessionAcquisition Acquire { get; init; }

    /// <summary>
    /// Required together with Acquire; an object initializer that leaves either one out will not
    /// compile.
    /// </summary>
    public required ISessionMode Mode { get; init; }
}
