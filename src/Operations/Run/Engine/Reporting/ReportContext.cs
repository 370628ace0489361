using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// Marks a class as a run-report renderer. The attribute carries the display metadata
/// for the desktop UI; the catalog scans the assembly for it.
///
/// ```
/// [Reporter("json", Name = "JSON", Blurb = "RunSummary.json...", Kind = ReporterKind.Optional)]
/// public sealed class RunSummaryWriter : IRunReporter { ... }
/// ```
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ReporterAttribute(string id) : Attribute
{
    /// Stable identifier.
    public string Id { get; } = id;
    /// How the reporter is presented and switched.
    public ReporterKind Kind { get; init; } = ReporterKind.Optional;
    /// Short label for the UI checkbox.
    public required string Name { get; init; }
    /// One-sentence description shown in the UI. Keep it informative but terse.
    public required string Blurb { get; init; }
}

/// Renders one run into artifacts under the run folder:
///
/// 1. OnTestEnded     — per test.
/// 2. OnWalkEnded     — once the walk is done, with the RunResult.
/// 3. OnRecordWritten — after the run record is written.
public interface IRunReporter
{
    /// <summary>
    /// Every hook has an empty default body, so a reporter implements only the stages it needs.
    /// </summary>
    void OnTestEnded(ReportContext context, string testFile) { }

    void OnWalkEnded(ReportContext context, RunResult result) { }

    void OnRecordWritten(ReportContext context) { }
}

/// What a reporter needs: the project root, the run folder for writing artifacts, and
/// accessors for the engine's live state. Deferred accessors defer the message/record
/// lookup to the moment of writing.
///
/// <param name="Config">The run's resolved configuration properties.</param>
/// <param name="ExecutionReports">The dedupe/coalesce queue of the execution-report service;
/// absent where nothing waits for its reports.</param>
public sealed record ReportContext(
    string ProjectRoot,
    string RunFolder,
    IReadOnlyDictionary<string, string> Config,
    Func<IReadOnlyList<ChatMessage>> Rows,
    Func<RunRecord> Record,
    IExecutionReportQueue? ExecutionReports = null);
