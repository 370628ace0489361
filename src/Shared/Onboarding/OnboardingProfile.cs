namespace BridaVan.Shared.Onboarding;

/// <summary>
/// The two question answers collected during first-run onboarding — how the user heard about
/// the product and what role they play. Both are optional; either null means the user skipped
/// that question.
/// </summary>
public sealed record OnboardingProfile(HeardAboutChannel? HeardAbout, OnboardingRole? Role);
