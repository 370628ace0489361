namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
/// The user saved a workspace plan. <paramref name="Changed" /> is "did this
/// save actually change anything compared to what was already saved".
/// </summary>
public sealed record OnboardingWorkspaceChosen(
    int WorkspaceCount,
    bool Changed,
    WorkspacePlan Plan) : IDesktopEvent
{
    /// <summary>
    /// Changed is false when the save matched the plan that was already saved, so a repeat save
    /// still fires.
    /// </summary>
    public string Name => "desktop:onboarding_workspace_chosen";
}
