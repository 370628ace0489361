using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Persists a run's artifacts under its workspace: <c>report.html</c> (a rendered snapshot of the report), <c>conversation.json</c> (the
/// raw transcript), and <c>run_meta.json</c> (identity, timing, tallies, the aggregate usage and cost stats, and the per-test
/// costs).
/// </summary>
/// <remarks>
/// Writing is <b>best-effort and never throws</b>: a workspace that cannot be written must not abort the run. The file NAMES
/// (<c>report.html</c>, <c>conversation.json</c>, <c>run_meta.json</c>) are a stable contract — keep them. Nothing is written when the
/// run has no workspace; see <see cref="Write"/>.
/// </remarks>
public static class RunPersistence
{
    /// <summary>
    /// Writes the three artifacts under <see cref="RunRecord.AgentWorkspace"/> from the run's CURRENT state, best-effort. The snapshot
    /// is rebuilt from scratch each time, so every pass carries the run's full content so far.
    /// </summary>
    public static void Write(RunRecord run)
    {
        // A run with no enclosing workspace has nothing to resume into, and writing there would drop junk files next to the YAML
        // under test.
        if (string.IsNullOrEmpty(run.AgentWorkspace)) return;
        // The filter lists only I/O, access, argument and JSON failures; any other exception
        // thrown inside this block still reaches the caller.
        try
        {
            // Creating the directory first lets the first pass of a run write into a workspace
            // that does not exist yet; it is a no-op when it already does.
            Directory.CreateDirectory(run.AgentWorkspace);
            // The transcript goes out before the model is built, so it is saved even when the
            // report model cannot be built.
            File.WriteAllText(Path.Combine(run.AgentWorkspace, "conversation.json"), JsonSerializer.Serialize(run.Messages));
            // Null here does not stop the write: meta still goes out with null usage and null test
            // costs, and only report.html is skipped.
            var model = TryBuildModel(run);
            // The leading 8 is written into every meta file as a fixed value.
            var meta = new RunMeta(
                8,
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
                TestCostsOf(model));
            // A serialization failure here lands in the outer catch, so report.html is not written
            // on that pass.
            File.WriteAllText(Path.Combine(run.AgentWorkspace, "run_meta.json"), JsonSerializer.Serialize(meta));
            if (model is not null) WriteReportHtml(run.AgentWorkspace, model);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            // best-effort
        }
    }

    /// <summary>Builds the shared report model for persistence; null when the run can't be rendered yet (best-effort).</summary>
    private static RunReportModel? TryBuildModel(RunRecord run)
    {
        // Exceptions that Boundary.Tolerates rejects are not caught here and propagate out of
        // Write unless the outer filter matches them.
        try { return RunReportModelBuilder.Build(run.ReportInputs()); }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { return null; }
    }

    /// <summary>Aggregates per-execution usage from the shared model into meta; null when the run can't be rendered yet.</summary>
    private static RunUsageSummary? SummariseUsage(RunReportModel? model) => model is null
        ? null
        : new RunUsageSummary(
            model.Run.TotalCost,
            model.Executions.Sum(e => e.Input),
            model.Executions.Sum(e => e.Output),
            model.Executions.Sum(e => e.CacheRead),
            model.Executions.Sum(e => e.CacheWrite),
            model.Run.Counts.Total);

    /// <summary>Summed per-test cost keyed by sanitized name; null when the run can't be rendered yet.</summary>
    private static Dictionary<string, decimal>? TestCostsOf(RunReportModel? model)
    {
        if (model is null) return null;
        var costs = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var e in model.Executions)
        {
            // Executions without a path or without a cost add nothing, so a test that never
            // reported a cost has no entry rather than a zero.
            if (e.Path is not { } path || e.Cost is not { } cost) continue;
            var name = TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(path));
            // Repeated executions of the same sanitized name add up: costs of 0.10 and 0.05 for
            // one test give 0.15.
            costs[name] = costs.GetValueOrDefault(name) + cost;
        }
        return costs;
    }

    /// <summary>Best-effort <c>report.html</c> snapshot — rewritten whenever the run is persisted.</summary>
    private static void WriteReportHtml(string workspace, RunReportModel model)
    {
        // This has its own catch, so a failed render or write of the HTML leaves conversation.json
        // and run_meta.json from this pass in place.
        try { File.WriteAllText(Path.Combine(workspace, "report.html"), RunReportHtmlWriter.Render(model)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // best-effort
        }
    }
}
