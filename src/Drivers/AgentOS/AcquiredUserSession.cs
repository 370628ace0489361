namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// The user session a driver holds against a host (the single session of a driver's lifetime) — who it is (<see cref="Username" />), where it lives (<see cref="WindowsSessionId" />), how it
/// is surfaced (<see cref="Mode" />) and, for virtual sessions, its display (<see cref="VirtualDisplayId" />).
/// </summary>
public sealed record AcquiredUserSession(string Username, int WindowsSessionId, SessionMode Mode, int? VirtualDisplayId = null);
