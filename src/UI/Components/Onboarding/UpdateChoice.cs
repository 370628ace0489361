namespace BridaVan.UI.Components.Onboarding;

/// <summary>The updates step's answer. Manual is the name the saved setting reads back as: only tell, never install.</summary>
public enum UpdateChoice
{
    Automatic,
    NotifyOnly,
    Manual = NotifyOnly,
}
