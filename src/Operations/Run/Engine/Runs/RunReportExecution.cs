namespace BridaVan.Operations.Run.Engine.Runs;

using BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// One row of an execution report.
/// </summary>
/// <remarks>
/// <see cref="Cost"/> is nullable. <see cref="Ord"/> orders rows.
/// </remarks>
public sealed record RunReportExecution(
    string Id,
    int Ord,
    int StartSec,
    string Suite,
    string Name,
    string Path,
    string Status,
    string Tag,
    long Tokens,
    long Input,
    long Output,
    long CacheRead,
    long CacheWrite,
    int Steps,
    int DurationSec,
    decimal? Cost,
    string Note,
    IReadOnlyList<ReportBlock> Messages,
    RunReportGuidance? Guidance = null)
{
    /// <summary>
    /// The display string for <see cref="Cost"/>.
    /// </summary>
    public string CostText => CostFormat.Usd(this.Cost);
}
