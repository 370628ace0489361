namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Acquire an interactive user session by unlocking a locked one, with the
/// given login secret. It never logs a fresh session in.
/// </summary>
public sealed record UnlockedAcquisition(string PasswordSecret) : IUserSessionAcquisition;
