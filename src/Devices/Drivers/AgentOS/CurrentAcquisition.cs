namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Acquire whatever desktop the machine is already at — touch nothing, log
/// nothing in, up or down.
/// </summary>
public sealed record CurrentAcquisition : IUserSessionAcquisition;
