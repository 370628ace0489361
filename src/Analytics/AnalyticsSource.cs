using BridaVan.Operations.Run.Engine.Analytics;

namespace BridaVan.Analytics;

/// <summary>Who is sending — what differs between the App and the CLI pipeline.</summary>
public sealed record AnalyticsSource(
    AnalyticsClient Client,
    string? AppVersion,
    string? SdkVersion,
    AnalyticsCliMode? CliMode
);
