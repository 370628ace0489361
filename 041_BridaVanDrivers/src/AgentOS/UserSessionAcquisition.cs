namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// How the agent acquires a Windows interactive user session.
/// </summary>
public abstract record UserSessionAcquisition;

/// <summary>
/// Use the currently logged-in interactive session.
/// </summary>
public sealed record CurrentAcquisition : UserSessionAcquisition;

/// <summary>
/// Acquire an unlocked user session.
/// </summary>
/// <param name="PasswordSecret">
/// Name of the agent secret holding the password.
/// </param>
public sealed record UnlockedAcquisition(string PasswordSecret) : UserSessionAcquisition;
