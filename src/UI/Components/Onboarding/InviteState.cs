namespace BridaVan.UI.Components.Onboarding;

/// <summary>Where one teammate invite stands: typed, on its way, accepted by the service, or refused.</summary>
public enum InviteState
{
    Pending,
    Sending,
    Invited,
    Failed,
}
