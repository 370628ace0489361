using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Token totals are summed across all executions. TotalCost may be null when the cost is unknown.
/// </summary>
public sealed record RunUsageSummary(
    decimal? TotalCost,
    long Input,
    long Output,
    long CacheRead,
    long CacheWrite,
    int TestCount);

public sealed record RunMeta(
    int SchemaVersion,
    RunProvenance Provenance,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    RunUsageSummary? Usage = null,
    RunGuidanceProvenance? Guidance = null,
    string? Plan = null,
    RunSource Source = RunSource.Cli,
    string? SourceDetail = null,
    IReadOnlyList<string>? Tests = null,
    string? Target = null,
    string? ProfileId = null,
    IReadOnlyList<string>? TestFiles = null,
    string? Label = null,
    DateTimeOffset? ExecutionStartedAt = null,
    string? ProfileName = null,
    IReadOnlyDictionary<string, decimal>? TestCosts = null,
    string? Failure = null)
{
    /// <summary>
    /// Every new metadata file is stamped with this value. Readers can use it to tell which fields
    /// a file may contain.
    /// </summary>
    public const int CurrentSchemaVersion = 9;
}

/// <summary>
/// Cost is nullable, so a run without a known cost still gives one point.
/// </summary>
public sealed record RunCostPoint(DateTimeOffset When, decimal? Cost, int Tests);
