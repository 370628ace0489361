using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Run.Headless;

using Run = BridaVan.Operations.Run.Services.Runs.Run;

/// <summary>Writes one headless execution's run folder and reports, and builds the LLM reports a run hands over for one.</summary>
internal static class HeadlessRunReports
{
    /// <summary>
    /// The LLM reports a headless execution hands the engine, or none when the setup carries no report model.
    /// </summary>
    public static HeadlessExecutionReports? ExecutionReportsFor(RunArgs options, HeadlessRunSetup setup) =>
        setup.ReportModel is { } reportModel
            ? new HeadlessExecutionReports(reportModel, (modelId, usage) => HeadlessRunRecord.CostAsync(options.Configuration, modelId, usage))
            : null;

    /// <summary>Writes the Markdown summary and tells where it lands and where a JUnit report appeared.</summary>
    public static void Write(
        RunArgs options,
        RunnerContext context,
        SummaryCollector collector,
        CliConsole console)
    {
        try
        {
            // The summary is written whatever the reporters say; only the console line depends on
            // the "md" reporter.
            string? summaryPath = collector.Write();
            if (summaryPath is not null && options.Reporters.Contains("md"))
            {
                console.Info($"Summary report written to: {summaryPath}");
            }

            // The JUnit file is produced elsewhere in the agent workspace; it is only announced
            // here, and only if it actually exists.
            string junitPath = Path.Combine(context.AgentWorkspace, "junit.xml");
            if (options.Reporters.Contains("junit") && File.Exists(junitPath))
            {
                console.Info($"JUnit report written to: {junitPath}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A report that cannot be written is reported on the console but does not change the
            // run's exit code.
            console.Error($"Could not write the reports: {exception.Message}");
        }
    }

    /// <summary>Writes the run's record to its run folder and tells where the run report landed.</summary>
    public static void WriteRunFolder(Run run, RunArgs options, CliConsole console)
    {
        // A run that recorded no message gets no run folder at all.
        if (run.GetMessages().Count == 0)
        {
            return; // No message was recorded: nothing to write.
        }

        if (RunRecords.Write(run) is { } runReportPath && options.Reporters.Contains("html") && File.Exists(runReportPath))
        {
            console.Info($"Run report written to: {runReportPath}");
        }
    }
}
