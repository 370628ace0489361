namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// Every captured event exposes a fixed name that identifies its type.
/// </summary>
public interface IDesktopEvent
{
  string Name { get; }
}
