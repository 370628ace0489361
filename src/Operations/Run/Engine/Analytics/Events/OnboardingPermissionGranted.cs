namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// A permission got granted while the flow was open — either by the player
/// just now (they pressed Grant and returned from the OS dialog/settings),
/// or found granted on opening the flow. This is how "is it done" becomes
/// something analytics can see.
/// </summary>
public sealed record OnboardingPermissionGranted(PermissionKind Kind) : IDesktopEvent
{
    /// <summary>
    /// The event has no flag telling a grant made just now from one found already granted when the
    /// flow opened.
    /// </summary>
    public string Name => "desktop:onboarding_permission_granted";
}
