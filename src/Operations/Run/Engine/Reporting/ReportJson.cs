using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>Where and when a run happened — shared by the per-test and rollup documents.</summary>
public sealed record ReportRunInfo(
    string Folder,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    string? Plan,
    string? Device,
    string? Model,
    string? AppVersion,
    decimal? Cost)
{
    /// <summary>The run's identity and provenance, read back from its folder.</summary>
    public static ReportRunInfo Of(string runDir)
    {
        // A null meta still yields a document: only the folder name and cost are filled, every
        // other field stays null.
        var meta = RunFolder.ReadRunMeta(runDir);
        var cost = RunFolder.TotalCost(runDir, meta);
        // A default StartedAt counts as no start time at all; otherwise the execution start is
        // preferred over the run's own start.
        return meta is null
            ? new ReportRunInfo(Path.GetFileName(runDir), null, null, null, null, null, null, cost)
            : new ReportRunInfo(
                Path.GetFileName(runDir),
                meta.StartedAt == default ? null : meta.ExecutionStartedAt ?? meta.StartedAt,
                meta.EndedAt,
                meta.Plan,
                meta.ProfileName ?? meta.ProfileId,
                meta.Provenance?.ModelId,
                meta.Provenance?.AppVersion,
                cost);
    }
}

/// <summary>
/// One test's result as the artifact reports use it: the markdown rendering plus the
/// single writer sidecar it was rendered from — computed once, fed to every sink.
/// </summary>
public sealed record ExecutionReportDocument(
    int SchemaVersion,
    string Kind,
    ReportRunInfo Run,
    string Test,
    string? File,
    string Status,
    string? Reason,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    /// <summary>The agent's own markdown report, verbatim — null when the agent wrote none.</summary>
    string? Markdown,
    /// <summary>The one writer sidecar this document was rendered from, surfaced
    /// alongside the markdown.</summary>
    ExecutionReportSidecar Writer,
    TestCost Cost)
{
    /// <summary>
    /// Written into every execution-report document so readers can tell which layout they hold.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string KindName = "execution-report";

    /// <summary>
    /// Assemble a test's report from whatever artifacts the run left behind. The verdict is
    /// the stored result when present, otherwise the test's status in the run folder.
    /// </summary>
    public static ExecutionReportDocument Read(string runDir, string testName)
    {
        // The verdict may be absent; Status then falls back to the folder's record of the test,
        // while File, Reason and the times stay null.
        var verdict = TestResultStore.TryRead(runDir, testName);
        var reportFile = ExecutionReportSidecar.ReportPathFor(runDir, testName);
        return new ExecutionReportDocument(
            CurrentSchemaVersion,
            KindName,
            ReportRunInfo.Of(runDir),
            testName,
            verdict?.File,
            verdict?.Status ?? RunFolder.ReadTestStatus(runDir, testName),
            verdict?.Reason,
            verdict?.StartedAt,
            verdict?.EndedAt,
            System.IO.File.Exists(reportFile) ? System.IO.File.ReadAllText(reportFile) : null,
            ExecutionReportSidecar.TryRead(runDir, testName),
            RunFolder.CostOf(runDir, testName));
    }
}

/// <summary>
/// A run's per-test table: what each test was and what it produced, sourced from the
/// run folder.
/// </summary>
public sealed record RunSummaryDocument(
    int SchemaVersion,
    string Kind,
    ReportRunInfo Run,
    TestTally Counts,
    IReadOnlyList<RunTestRow> Tests)
{
    /// <summary>
    /// Versioned apart from the execution report; change it when this document's shape changes.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const string KindName = "run-summary";

    /// <summary>The run's test table, or null when the folder holds no run.</summary>
    public static RunSummaryDocument? Read(string runDir)
    {
        // A folder that holds no run gives null here, so callers must handle a missing summary
        // instead of an empty table.
        var stats = RunFolder.ParseRun(runDir);
        return stats is null
            ? null
            : new RunSummaryDocument(
                CurrentSchemaVersion,
                KindName,
                ReportRunInfo.Of(runDir),
                stats.Tally,
                stats.AllRows);
    }
}

/// <summary>The machine-readable surface, serialized from the report documents.</summary>
public static class ReportJson
{
    /// <summary>
    /// Never ignoring defaults keeps every property in the output, writing nulls as JSON null, so
    /// the shape stays the same whether or not a run left metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Both overloads share Options, so the two documents use the same naming and indentation.
    /// </summary>
    public static string Serialize(ExecutionReportDocument document) =>
        JsonSerializer.Serialize(document, Options);

    public static string Serialize(RunSummaryDocument document) =>
        JsonSerializer.Serialize(document, Options);

    /// <summary>
    /// The management rollup serializes itself.
    /// </summary>
    public static string Serialize(ManagementReport report) => report.ToJson();
}
