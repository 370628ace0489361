namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// How the agent works in an acquired user session: in the foreground (<see cref="ForegroundMode"/>)
/// or in the background (<see cref="BackgroundMode"/>).
/// </summary>
public interface ISessionMode;
