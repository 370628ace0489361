namespace BridaVan.Operations.Run.Engine.Analytics.Events;

/// <summary>
///     <c>desktop:app_opened</c>: the desktop app was opened.
/// </summary>
public sealed record AppOpened : IDesktopEvent {
    /// <summary>The event's registry name.</summary>
    public string Name => "desktop:app_opened";
}
