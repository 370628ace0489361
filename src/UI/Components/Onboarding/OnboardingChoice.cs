namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// One option the onboarding offers: its value, label and optional icon.
/// </summary>
public sealed record OnboardingChoice<TValue>(
    TValue Value,
    string Label,
    string? Icon = null) where TValue : struct, Enum;
