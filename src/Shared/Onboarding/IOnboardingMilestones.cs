namespace BridaVan.Shared.Onboarding;

/// <summary>
/// Records the milestones on the way to getting an account ready.
/// </summary>
public interface IOnboardingMilestones
{
    /// <summary>First time this device completes a test plan flow.</summary>
    Task TestPlanCreatedAsync();
}
