namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The user clicked Send on teammate invites. The event carries only how
/// many addresses fell in each bucket.
/// </summary>
public sealed record OnboardingTeammatesInvited(
    int Requested,
    int Invited,
    int Failed,
    int ServerErrors,
    bool Retry) : IDesktopEvent
{
    /// <summary>
    /// Only counts are sent, never the addresses. Retry marks a resend of an earlier Send.
    /// </summary>
    public string Name => "desktop:onboarding_teammates_invited";
}
