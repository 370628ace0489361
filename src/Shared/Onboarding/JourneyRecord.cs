using System.Collections.Generic;

namespace BridaVan.Shared.Onboarding;

/// <summary>
/// The persisted onboarding journey. All of its facts are carried in this one stored value,
/// read and written together under the journey's write lock so no fact can be lost to a race
/// between them.
///
/// <para>
/// <see cref="Started"/> is the new-user / returning-user switch: false is the new user,
/// true is the returning one. Every other flag records a step the user has been through, each
/// one written at the moment that step happens. A journey restart for a demo project clears
/// the step flags again — see <c>OnboardingJourney.RestartForDemoAsync</c>.
/// </para>
///
/// <para>
/// <see cref="DemoProjectPath"/> is the project the journey's tour and tutorial operate on.
/// Journey surfaces consult the current project through it and show themselves only for that
/// project; when the path is absent, every surface shows for whatever project is open.
/// </para>
///
/// <para>
/// <see cref="SeenCoachMarks"/> holds the ids of the coach marks the user has already seen.
/// </para>
/// </summary>
public sealed record JourneyRecord(
    bool Started = false,
    bool GettingStartedDismissed = false,
    bool FirstTestOpened = false,
    bool ResultsViewed = false,
    bool TourSeen = false,
    bool WidgetMinimized = false,
    bool GettingStartedCompleted = false,
    bool FirstPassCardDismissed = false,
    IReadOnlyList<TestTarget>? TestTargets = null,
    DateTimeOffset? RestartedAt = null,
    DateTimeOffset? StartedAt = null,
    string? DemoProjectPath = null,
    IReadOnlyList<string>? SeenCoachMarks = null
);
