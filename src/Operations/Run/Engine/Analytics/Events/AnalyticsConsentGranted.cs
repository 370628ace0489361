namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>The user opted in to analytics on a surface.</summary>
/// <param name="Surface">The surface on which the opt-in happened.</param>
/// <param name="Trigger">How the opt-in surfaced.</param>
public sealed record AnalyticsConsentGranted(
    ConsentSurface Surface,
    ConsentTrigger Trigger) : IDesktopEvent {
    /// <summary>The event's registry name.</summary>
    public string Name => "desktop:analytics_consent_granted";
}
