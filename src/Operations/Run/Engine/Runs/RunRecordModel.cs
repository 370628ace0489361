namespace BridaVan.Operations.Run.Engine.Runs;

using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Payload-independent snapshot of a finished run: the stable structured contract that
/// <c>BridaVan report</c> consumes.
/// </summary>
public sealed record RunRecord(
  string RunId,
  string ProjectRoot,
  string AgentWorkspace,
  string Target,
  string ProfileId,
  string ProfileName,
  string Plan,
  string Label,
  RunSource Source,
  string SourceDetail,
  DateTimeOffset StartedAt,
  DateTimeOffset? ExecutionStartedAt,
  DateTimeOffset? EndedAt,
  bool? Success,
  RunStats Summary,
  IReadOnlyList<ChatMessage> Messages,
  IReadOnlyList<string> PlannedTests,
  IReadOnlyList<string> PlannedTestFiles,
  RunProvenance Provenance,
  RunGuidanceProvenance GuidanceProvenance,
  string? Failure = null
)
{
  /// <summary>
  /// The run times the HTML report renders: these are the record's own timestamps, not values
  /// the reporting package invents, so the report's timing row reads what the run recorded.
  /// </summary>
  public RunReportInputs ReportInputs() =>
    new(RunId, Target, ProfileName, StartedAt, EndedAt, Success,
      Provenance, Summary, Messages, Plan, GuidanceProvenance);
}

/// <summary>
/// Stable input model an <c>BridaVan report</c> is built from.
/// </summary>
public sealed record RunReportModel(
  RunReportRun Run,
  IReadOnlyList<RunReportExecution> Executions
)
{
  // Fields are written with camelCase names; fields holding null are left out.
  private static readonly JsonSerializerOptions Options = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  /// <summary>The model's detached JSON mirror.</summary>
  public string ToJson() => JsonSerializer.Serialize(this, Options);
}

/// <summary>The run itself, from which the report parts and the totals line are read.</summary>
public sealed record RunReportRun(
  string Title,
  string RunId,
  string Created,
  RunReportCounts Counts,
  decimal? TotalCost,
  long TotalTokens,
  string AgentTime,
  RunReportProvenance Provenance
)
{
  /// <summary>The total cost formatted for display.</summary>
  public string? TotalCostText => CostFormat.Usd(TotalCost);
}
