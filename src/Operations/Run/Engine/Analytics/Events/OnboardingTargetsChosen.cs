namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The targets picked on the Targets step, with how many of them were
/// already connected.
/// </summary>
public sealed record OnboardingTargetsChosen(bool Web, bool Desktop, bool Android, int AlreadyReady, bool Ios = false)
    : IDesktopEvent
{
    /// <summary>
    /// AlreadyReady counts picked targets that were already connected, not all connected targets.
    /// </summary>
    public string Name => "desktop:onboarding_targets_chosen";
}
