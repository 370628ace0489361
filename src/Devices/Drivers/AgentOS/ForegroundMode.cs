namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Keep the acquired user session in the foreground for the whole run — show its
/// desktop, keep it shown, and give it the keyboard and mouse.
/// </summary>
public sealed record ForegroundMode : ISessionMode;
