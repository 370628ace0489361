namespace BridaVan.Devices.Declarations;

/// <summary>How a session's credentials are acquired (<see cref="UserSessionConfig.Acquire"/>).</summary>
public interface IAcquisitionConfig;
