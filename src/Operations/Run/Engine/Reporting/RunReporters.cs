using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.Operations.Run.Engine.Reporting;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>
/// Fans the selected run reports out over a run. Each report is one
/// <see cref="IRunReporter"/>, and each one's failure is its own to survive --
/// a report that cannot be written is noted to the log, and no other report,
/// and no test, is the poorer for it.
/// </summary>
internal sealed class RunReporters : IRunHooks
{
    /// <summary>
    /// One entry per enabled report, fixed at construction; the order here is the order every hook
    /// call visits them.
    /// </summary>
    private readonly IReadOnlyList<(ReporterEntry Entry, IRunReporter Reporter, ReportContext Context)> _reporters;
    private readonly RunLogger? _log;

    /// <summary>
    /// Resolves the run's selected reports into reporters and the context each one
    /// writes against. The run record is composed on demand, lazily: a run with none
    /// asked for pays for none, and one writes the body it has at the moment it is asked.
    ///
    /// Every report shares the one <see cref="IExecutionReportQueue"/> passed in.
    /// </summary>
    public RunReporters(Run run, RunLogger? log, IExecutionReportQueue executionReports)
    {
        _log = log;
        _reporters = [.. ReporterCatalog.EnabledFor(run.Request.Report).Select(enabled => (
            enabled.Entry,
            enabled.Reporter,
            new ReportContext(
                run.ProjectRoot,
                run.AgentWorkspace,
                run.Request.Report.ConfigOf(enabled.Entry.Id),
                () => log is not null ? log.Buffer.Snapshot() : run.GetMessages(),
                () => RunRecords.Of(run),
                executionReports)))];
    }

    public void OnPhaseVerdict(PhaseVerdict verdict)
    {
        // Only verdicts of the walk phase mark a finished test; verdicts of any other phase reach
        // no report.
        if (verdict.Kind != PhaseWire.Of(PhaseKind.Test))
        {
            return;
        }

        Each((reporter, context) => reporter.OnTestEnded(context, verdict.File));
    }

    public void WalkEnded(RunResult result)
        => Each((reporter, context) => reporter.OnWalkEnded(context, result));

    public void RecordWritten()
        => Each(static (reporter, context) => reporter.OnRecordWritten(context));

    /// <summary>
    /// Runs one hook across all reports; a tolerated failure in one is logged and the loop moves on
    /// to the next.
    /// </summary>
    private void Each(Action<IRunReporter, ReportContext> call)
    {
        foreach (var (entry, reporter, context) in _reporters)
        {
            try
            {
                call(reporter, context);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // With no logger the failure is dropped silently, and the remaining reports still
                // run.
                _log?.Notice($"The report '{entry.Name}' could not be written: {ex.Message}");
            }
        }
    }
}
