namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Where an AgentOS driver stands on its way to ready, as <see cref="AgentOSDriverStatus.Phase"/>
/// reads it from the connection, the session and the user session.
/// </summary>
public enum AgentOSDriverPhase
{
    /// <summary>No connection yet and no session.</summary>
    ConnectingWire,

    /// <summary>Connected; the session is being opened.</summary>
    OpeningSession,

    /// <summary>Session open; the required user session is being acquired.</summary>
    AcquiringUserSession,

    /// <summary>Connected with a session (and a user session where one is required).</summary>
    Ready,

    /// <summary>A session remains, but its connection is gone.</summary>
    Detached,
}
