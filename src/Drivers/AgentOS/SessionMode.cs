namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// How the agent makes the user session usable for control.
/// </summary>
public abstract record SessionMode;

/// <summary>
/// Bring the user session to the front for the whole session.
/// </summary>
public sealed record ForegroundMode : SessionMode;

/// <summary>
/// Leave the user session under the interactive user's control.
/// </summary>
public sealed record BackgroundMode : SessionMode;
