namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// A project's run history, read from the run folders under <c>agent_workspace/</c> in folder-name order.
/// </summary>
public static class RunHistory
{
    /// <summary>
    /// Parses every run folder under <c>projectRoot/agent_workspace</c>, ordered by folder name.
    /// </summary>
    public static List<RunStats> Collect(string projectRoot)
    {
        List<RunStats> runs = [];
        string workspaceDir = Path.Combine(projectRoot, RunFolder.WorkspaceFolderName);
        if (!Directory.Exists(workspaceDir))
        {
            return runs;
        }

        // Timestamp folder names sort lexically in time order, so the history runs oldest first.
        foreach (string runDir in Directory.EnumerateDirectories(workspaceDir).OrderBy(Path.GetFileName))
        {
            RunStats? stats = RunFolder.ParseRun(runDir);
            // ParseRun gives null when a folder disappears between listing and parsing.
            if (stats is not null)
            {
                runs.Add(stats);
            }
        }

        return runs;
    }

    /// <summary>
    /// One cost point per run folder that has a run manifest, ordered by folder name.
    /// </summary>
    public static List<RunCostPoint> CollectCosts(string projectRoot)
    {
        List<RunCostPoint> points = [];
        string workspaceDir = Path.Combine(projectRoot, RunFolder.WorkspaceFolderName);
        if (!Directory.Exists(workspaceDir))
        {

            return points;

        }

        foreach (string runDir in Directory.EnumerateDirectories(workspaceDir).OrderBy(Path.GetFileName))
        {

            RunMeta? meta = RunFolder.ReadRunMeta(runDir);
            // Unlike Collect, folders without a readable manifest give no point at all.
            if (meta is not null)
            {

                // The test count is 0 when the manifest has no usage block.
                points.Add(new(meta.StartedAt, RunFolder.TotalCost(runDir, meta), meta.Usage?.TestCount ?? 0));

            }

        }

        return points;

    }
}
