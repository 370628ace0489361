namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// User-session routing (concept/user-session.md) for accounts whose desktop session the
/// controller does not auto-claim.
/// </summary>
public sealed class UserSession
{
    /// <summary>How the driver claims a user's session before driving this profile's account.</summary>
    public required UserSessionAcquisition Acquire { get; init; }

    /// <summary>What happens at session release; the driver implements <see cref="SessionMode.Exclusive"/>.</summary>
    public required SessionMode Mode { get; init; }
}

/// <summary>
/// How <see cref="UserSession.Acquire"/> claims a session.
/// </summary>
public abstract record UserSessionAcquisition;

/// <summary>
/// Interactive acquisition: the driver drives the foreground session's login UI by mouse/keyboard —
/// the only acquisition the pinned v0.5 controller cannot do elsewhere.
/// </summary>
/// <param name="Username">Login name typed on the login card.</param>
/// <param name="PasswordSecret">
/// The secret name for the password, present only in the call context while the
/// interactive acquisition runs; <c>null</c> resolves to the constructing package's own
/// <c>AgentOSStandaloneProfile.PasswordSecret</c>. Must be <c>null</c> when
/// <see cref="LogInIfMissing"/> is <c>false</c>.
/// </param>
/// <param name="LogInIfMissing">
/// What to do when no session belongs to <see cref="Username"/>: <c>true</c> (the default) drives
/// the login UI ("user missing → log in"); <c>false</c> fails with <see cref="UserSessionMissingException"/>
/// instead — a runner driving one profile per user, each expecting its user logged in.
/// </param>
public sealed record InteractiveAcquisition(
    string Username,
    string? PasswordSecret = null,
    bool LogInIfMissing = true) : UserSessionAcquisition;
