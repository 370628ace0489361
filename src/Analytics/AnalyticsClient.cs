namespace BridaVan.Analytics;

/// <summary>
/// Identifies the BridaVan surface that emitted an analytics event.
/// </summary>
public enum AnalyticsClient
{
    /// <summary>
    /// Desktop application surface; distinguishes its events from command-line ones.
    /// </summary>
    App,
    Cli,
}
