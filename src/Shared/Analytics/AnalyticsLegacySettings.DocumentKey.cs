namespace BridaVan.Shared.Analytics;

/// <summary>The local storage key of <see cref="AnalyticsLegacySettings"/>.</summary>
public sealed partial class AnalyticsLegacySettings
{
    /// <summary>Where an earlier version kept its consent document in local storage.</summary>
    public const string DocumentKey = "analytics_consent";
}
