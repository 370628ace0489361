using System.Text.Json;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>Writes a run workspace's artifacts.</summary>
public static class RunPersistence
{
    /// <summary>
    /// Writes the run's workspace artifacts: the conversation, the sidecar, and — unless <paramref name="html"/> is
    /// false — the report. Persistence must never affect the exit code: I/O, argument and serialization failures are
    /// swallowed.
    /// </summary>
    public static void Write(RunRecord run, bool html = true)
    {
        try
        {
            // Without a workspace there is nowhere to write, so the run leaves no artifacts and
            // this is not an error.
            if (string.IsNullOrEmpty(run.AgentWorkspace)) return;
            Directory.CreateDirectory(run.AgentWorkspace);

            File.WriteAllText(
                Path.Combine(run.AgentWorkspace, "conversation.json"),
                JsonSerializer.Serialize(run.Messages));

            // The report model is computed once; the usage summary and test costs derive from it.
            var model = TryBuildModel(run);

            var meta = new RunMeta(
                RunMeta.CurrentSchemaVersion,
                run.Provenance,
                run.StartedAt,
                run.EndedAt,
                SummariseUsage(model),
                run.GuidanceProvenance,
                run.Plan,
                run.Source,
                run.SourceDetail,
                run.PlannedTests,
                ProjectPaths.Relative(run.ProjectRoot, run.Target),
                run.ProfileId,
                run.PlannedTestFiles,
                run.Label,
                run.ExecutionStartedAt,
                run.ProfileName,
                TestCostsOf(model),
                run.Failure);
            File.WriteAllText(
                Path.Combine(run.AgentWorkspace, "run_meta.json"),
                JsonSerializer.Serialize(meta));

            // A model that failed to build skips the report, but the conversation and metadata
            // files are still written.
            if (html && model is not null)
            {
                WriteReportHtml(run.AgentWorkspace, model);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException) { }
    }

    /// <summary>
    /// Writes <c>report.html</c> from what the run already recorded — and nothing else: no Playwright launch, no network, no LLM.
    /// Deliberately not gated on <c>--report</c>: that gate decides whether the run CREATES report.html; an explicit command to
    /// write it from existing data has no such hazard.
    /// </summary>
    public static void WriteReport(RunRecord run)
    {
        // Write failures in WriteReportHtml are swallowed, and a null model writes nothing. The
        // caller cannot tell whether a report was produced.
        var model = TryBuildModel(run);
        if (model is not null)
        {
            WriteReportHtml(run.AgentWorkspace, model);
        }
    }

    /// <summary>Reconstruction is best-effort bookkeeping — a report that can't be rebuilt is absent, never fatal.</summary>
    private static RunReportModel? TryBuildModel(RunRecord run)
    {
        // Only exceptions that Boundary.Tolerates accepts become null. Any other exception escapes
        // to the caller.
        try { return RunReportModelBuilder.Build(run.ReportInputs()); }
        catch (Exception exception) when (Boundary.Tolerates(exception)) { return null; }
    }

    /// <summary>
    /// Returns null when no model was built, so the metadata's Usage is absent rather than zeroed.
    /// </summary>
    private static RunUsageSummary? SummariseUsage(RunReportModel? model)
    {
        if (model is null) return null;
        return new(
            model.Run.TotalCost,
            Input: model.Executions.Sum(execution => execution.Input),
            Output: model.Executions.Sum(execution => execution.Output),
            CacheRead: model.Executions.Sum(execution => execution.CacheRead),
            CacheWrite: model.Executions.Sum(execution => execution.CacheWrite),
            TestCount: model.Run.Counts.Total);
    }

    /// <summary>
    /// Per-test cost, keyed by the sanitized test file name. Executions without a path or cost are skipped.
    /// </summary>
    private static Dictionary<string, decimal>? TestCostsOf(RunReportModel? model)
    {
        if (model is null) return null;
        var costs = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var execution in model.Executions)
        {
            // Executions missing either a path or a cost add no entry, so the map can be empty
            // even when the run has executions.
            if (execution.Path is null || execution.Cost is not { } cost) continue;
            var key = TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(execution.Path));
            // Distinct paths that sanitize to the same name share one key, and their costs add up.
            // For example, 0.12 and 0.30 become 0.42.
            costs[key] = costs.GetValueOrDefault(key) + cost;
        }
        return costs;
    }

    private static void WriteReportHtml(string workspace, RunReportModel model)
    {
        try { File.WriteAllText(Path.Combine(workspace, "report.html"), RunReportHtmlWriter.Render(model)); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException) { }
    }
}
