namespace BridaVan.Devices.Declarations;

/// <summary>What the session does once signed in (<see cref="UserSessionConfig.Mode"/>).</summary>
public interface ISessionModeConfig;
