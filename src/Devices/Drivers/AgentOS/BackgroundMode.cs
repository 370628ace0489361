namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Keep the acquired user session alive but leave whatever is in the foreground
/// alone — acquire and refresh only, never take the desktop or the input.
/// </summary>
public sealed record BackgroundMode : ISessionMode;
