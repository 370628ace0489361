namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// How the driver comes by the user session it works in: the current one
/// (<see cref="CurrentAcquisition"/>), the current one unlocked (<see cref="UnlockedAcquisition"/>),
/// or a named user's, logged in when missing (<see cref="InteractiveAcquisition"/>).
/// </summary>
public interface IUserSessionAcquisition;
