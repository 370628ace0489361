using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine;

// The test files a run walks, and the labels and project-relative paths
// shown for them.
public static class PlannedTests
{
    /// <summary>
    /// Picked files win over a plan; with neither, a target that is a file is run alone, otherwise
    /// every test under it.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string projectRoot, string target, string? plan, IReadOnlyList<string>? selectedTestFiles)
    {
        if (selectedTestFiles is { Count: > 0 })
            return selectedTestFiles.Select(file => Absolute(projectRoot, file)).ToList();

        if (string.IsNullOrEmpty(plan))
            return File.Exists(target) ? [target] : TestTree.CollectAllTestFiles(target);

        // Plans are looked up by name in the project's plans folder.
        var loaded = TestPlan.LoadByStem(Path.Combine(projectRoot, "plans"), plan);
        return loaded.Expand(projectRoot).TestFiles;
    }

    /// <summary>
    /// Labels and files line up by index with testFiles.
    /// </summary>
    public static (IReadOnlyList<string> Labels, IReadOnlyList<string> Files) Describe(
        string projectRoot,
        IReadOnlyList<string> testFiles)
    {
        IReadOnlyList<string> labels = [.. testFiles.Select(f => TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(f)))];

        IReadOnlyList<string> files = [.. testFiles.Select(f => ProjectPaths.Relative(projectRoot, f))];

        return (labels, files);
    }

    private static string Absolute(string projectRoot, string file) =>
        Path.GetFullPath(Path.Combine(projectRoot, file.Replace('/', Path.DirectorySeparatorChar)));
}
