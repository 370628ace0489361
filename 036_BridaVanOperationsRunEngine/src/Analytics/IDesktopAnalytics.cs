namespace BridaVan.Operations.Run.Engine.Analytics;

public interface IDesktopAnalytics
{
  void Capture(IDesktopEvent desktopEvent);

  void Identify(string userId, string workspace, EntitlementKind entitlement);

  Task RefreshAsync();

  /// <summary>
  /// Flushes pending events, waiting no longer than the given limit.
  /// </summary>
  Task FlushAsync(TimeSpan limit);
}
