namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// Acquire an interactive user session as the named user, logging them in if
/// there isn't one already — a live login session or a locked one.
///
/// A locked session is always logged back in; <see cref="LogInIfMissing"/> only
/// governs the case where there is no session at all.
/// </summary>
public sealed record InteractiveAcquisition(
    string Username,
    string? PasswordSecret = null,
    bool LogInIfMissing = true
) : IUserSessionAcquisition;
