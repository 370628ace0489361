namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The model the player left the step on when the user saved or moved past.
/// </summary>
public sealed record OnboardingModelChosen(
    EntitlementKind Entitlement,
    BridaVanModelFamily? BridavanModel,
    bool Recommended) : IDesktopEvent
{
    /// <summary>
    /// BridavanModel may be null. Recommended records whether the chosen model was the recommended
    /// one.
    /// </summary>
    public string Name => "desktop:onboarding_model_chosen";
}
