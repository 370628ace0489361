namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The update-safety screen resolved: automatic downloads on, or declined
/// (manual updates on).
/// </summary>
public sealed record OnboardingUpdatesChosen(bool Automatic) : IDesktopEvent
{
    /// <summary>
    /// Automatic false means the user declined and manual updates were turned on.
    /// </summary>
    public string Name => "desktop:onboarding_updates_chosen";
}
