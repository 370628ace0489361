using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>One folder of the tests tree: how many of its tests passed and failed on their latest verdict.</summary>
public sealed record SubfolderStat(string Folder, int Passed, int Failed);

/// <summary>The dashboard's "tests by folder": each test's latest verdict, summed per top folder of the tests tree.</summary>
public static class SubfolderStats
{
    /// <summary>Each test's report name (its sanitised file stem) and the top folder under the tests path it lives in.</summary>
    public static IReadOnlyDictionary<string, string> NameToFolder(Project project)
    {
        var testsDir = Path.Combine(project.FullPath, project.TestsPath);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(testsDir))
        {
            return map;
        }

        foreach (var file in TestTree.CollectAllTestFiles(testsDir))
        {
            var relative = Path.GetRelativePath(testsDir, file).Replace('\\', '/');
            var slash = relative.IndexOf('/');
            // Tests at the top of the tree are grouped under the tests folder's own name.
            var folder = slash > 0 ? relative[..slash] : Path.GetFileName(testsDir.TrimEnd('/', '\\'));
            map.TryAdd(TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(file)), folder);
        }

        return map;
    }

    /// <summary>
    /// The runs oldest first: a later verdict of a test replaces an earlier one. Tests whose folder is
    /// unknown, and verdicts that are neither a pass nor a failure, are not counted.
    /// </summary>
    public static IReadOnlyList<SubfolderStat> Aggregate(IReadOnlyDictionary<string, string> nameToFolder, IReadOnlyList<RunStats> runs)
    {
        var latest = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            foreach (var row in run.Rows)
            {
                if (nameToFolder.ContainsKey(row.Name))
                {
                    latest[row.Name] = row.Status;
                }
            }
        }

        return latest
            .GroupBy(p => nameToFolder[p.Key], StringComparer.Ordinal)
            .Select(g => new SubfolderStat(
                g.Key,
                g.Count(p => TestResultStatus.IsPassing(p.Value)),
                g.Count(p => TestResultStatus.IsFailure(p.Value))))
            .Where(s => s.Passed + s.Failed > 0)
            .OrderBy(s => s.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
