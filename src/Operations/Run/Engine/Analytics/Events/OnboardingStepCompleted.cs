namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The user moved past an onboarding step. The step players also leave the
/// flow themselves (Skip / Not now), which is a completion on the same step
/// with a different <see cref="OnboardingTrigger" />.
/// </summary>
public sealed record OnboardingStepCompleted(
    OnboardingStepKind Step,
    int SecondsOnStep,
    OnboardingTrigger Trigger,
    HeardAbout? HeardAbout = null,
    TesterRole? Role = null,
    TeammatesOutcome? TeammatesOutcome = null) : IDesktopEvent
{
    /// <summary>
    /// The optional fields stay null unless the step sets them, so one event name covers every
    /// step, including Skip and Not now.
    /// </summary>
    public string Name => "desktop:onboarding_step_completed";
}
