using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Where a run came from: what started it, a line saying which trigger, mail or command did, and — for the command
/// line — the mode it ran in, for the analytics.
/// </summary>
public sealed record RunOrigin(RunSource Source = RunSource.Manual, string? Detail = null, AnalyticsCliMode? Analytics = null)
{
    /// <summary>The command line's mode, or <c>null</c> when the run did not come from it.</summary>
    public AnalyticsCliMode? CliMode => Analytics;
}
