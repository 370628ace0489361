namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Blank starts empty; Demo starts with sample content.
/// </summary>
public enum ProjectTemplateKind
{
    Blank,
    Demo,
    /// <summary>The demo project the onboarding builds, with its own device profile; onboarding restarts on it.</summary>
    AskAi,
    FirstSteps = Demo,
    Empty = Blank,
}
