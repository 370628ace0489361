namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// Fired when the onboarding flow ends.
/// </summary>
public sealed record OnboardingCompleted(
    OnboardingExit Exit,
    int DurationS,
    HeardAbout? HeardAbout,
    TesterRole? Role) : IDesktopEvent
{
    /// <summary>
    /// Every event exposes a fixed name prefixed "desktop:"; the string is the event's identity
    /// downstream, so renaming it splits the series.
    /// </summary>
    public string Name => "desktop:onboarding_completed";
}

/// <summary>
/// Fired when the user re-runs onboarding.
/// </summary>
public sealed record OnboardingRestarted : IDesktopEvent
{
    /// <summary>
    /// Carries no fields, so all instances compare equal as records; only the name identifies it.
    /// </summary>
    public string Name => "desktop:onboarding_restarted";
}

/// <summary>
/// Fired when the user plays the welcome video.
/// </summary>
public sealed record WelcomeVideoPlayed(VideoSurface Surface) : IDesktopEvent
{
    public string Name => "desktop:welcome_video_played";
}

/// <summary>
/// Fired when a tour ends.
/// </summary>
public sealed record TourFinished(
    TourKind Tour,
    TourOutcome Outcome,
    int AtStop,
    int Stops) : IDesktopEvent
{
    /// <summary>
    /// AtStop is the stop where the tour ended, out of Stops in total.
    /// </summary>
    public string Name => "desktop:tour_finished";
}

/// <summary>
/// Fired when a getting-started step is completed.
/// </summary>
public sealed record GettingStartedStepCompleted(GettingStartedStepKind Step, int? SecondsSinceOnboarding) : IDesktopEvent
{
    /// <summary>
    /// SecondsSinceOnboarding is nullable, so a step can be reported without an onboarding start to
    /// measure from.
    /// </summary>
    public string Name => "desktop:getting_started_step_completed";
}

/// <summary>
/// Fired when the "Getting started" card is dismissed.
/// </summary>
public sealed record GettingStartedDismissed(GettingStartedStepKind? AtStep) : IDesktopEvent
{
    /// <summary>
    /// AtStep is nullable, allowing a dismissal with no step recorded.
    /// </summary>
    public string Name => "desktop:getting_started_dismissed";
}

/// <summary>
/// Fired when the "first pass" card is closed.
/// </summary>
public sealed record FirstPassCardClosed(FirstPassCardVia Via) : IDesktopEvent
{
    public string Name => "desktop:first_pass_card_closed";
}
