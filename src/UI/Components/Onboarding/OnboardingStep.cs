namespace BridaVan.UI.Components.Onboarding;

/// <summary>The onboarding wizard's steps, in the order the wizard walks them.</summary>
public enum OnboardingStep
{
    Welcome,
    Consent,
    Permissions,
    Devices,
    Model,
    Workspace,
    Teammates,
    HeardAbout,
    Role,
    Updates,
    Ready,
}
