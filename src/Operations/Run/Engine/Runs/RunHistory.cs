using BridaVan.Shared.IO;

namespace BridaVan.Operations.Run.Engine.Runs;

public static class RunHistory
{
    public static List<RunStats> Collect(string projectRoot)
    {
        var workspace = Path.Combine(projectRoot, RunFolder.WorkspaceFolderName);
        var result = new List<RunStats>();
        // A project that has never run gives an empty list rather than an error.
        if (!Directory.Exists(workspace)) return result;

        foreach (var runDir in RunDirectories(workspace))
        {
            var stats = RunFolder.ParseRun(runDir);
            if (stats is not null) result.Add(stats);
        }

        return result;
    }

    public static List<RunCostPoint> CollectCosts(string projectRoot)
    {
        var workspace = Path.Combine(projectRoot, RunFolder.WorkspaceFolderName);
        var result = new List<RunCostPoint>();
        if (!Directory.Exists(workspace)) return result;

        foreach (var runDir in RunDirectories(workspace))
        {
            var meta = RunFolder.ReadRunMeta(runDir);
            // Runs without readable meta have no start time, so they give no cost point.
            if (meta is null) continue;
            result.Add(new RunCostPoint(meta.StartedAt, RunFolder.TotalCost(runDir, meta), meta.Usage?.TestCount ?? 0));
        }

        return result;
    }

    /// <summary>
    /// Temporary folders from atomic writes are skipped; runs come back ordered by folder name,
    /// which puts timestamped names in time order.
    /// </summary>
    private static IEnumerable<string> RunDirectories(string workspace) =>
        Directory.EnumerateDirectories(workspace)
            .Where(runDir => !AtomicFile.IsTempPath(runDir))
            .OrderBy(Path.GetFileName)!;
}
