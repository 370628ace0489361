namespace BridaVan.Shared.Analytics;

/// <summary>
/// Written once per installation and read back as the analytics id; CreatedAt is taken in UTC.
/// </summary>
public sealed record AnalyticsInstallation(Guid Id, DateTimeOffset CreatedAt);
