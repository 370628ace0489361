namespace BridaVan.Devices.Declarations;

/// <summary>
/// How account credentials are acquired and what the session then does.
/// </summary>
public sealed class UserSessionConfig
{
    /// <summary>How the credentials are acquired.</summary>
    public required IAcquisitionConfig Acquire { get; init; }

    /// <summary>Session mode: foreground vs background.</summary>
    public required ISessionModeConfig Mode { get; init; }
}

/// <summary>Acquisition: sign into a named account.</summary>
/// <param name="Username">The account.</param>
/// <param name="PasswordSecret">Secret store reference; optional.</param>
/// <param name="LogInIfMissing">Log into the account if it is not already.</param>
public sealed record InteractiveConfig(string Username, string? PasswordSecret = null, bool LogInIfMissing = true) : IAcquisitionConfig;

/// <summary>Acquisition: bare unlock, password named by reference.</summary>
/// <param name="PasswordSecret">Secret store reference.</param>
public sealed record UnlockedConfig(string PasswordSecret) : IAcquisitionConfig;

/// <summary>
/// Acquisition: the credentials of the current local user.
/// </summary>
public sealed record CurrentConfig : IAcquisitionConfig;

/// <summary>Session mode: run in the visible foreground session.</summary>
public sealed record ForegroundConfig : ISessionModeConfig;

/// <summary>Session mode: run silently in the background session.</summary>
public sealed record BackgroundConfig : ISessionModeConfig;
