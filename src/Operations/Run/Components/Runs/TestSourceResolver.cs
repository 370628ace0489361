using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Operations.Run.Components.Runs;

public sealed class TestSourceResolver
{
    private readonly IReadOnlyList<string>? _plannedTests;
    private readonly IReadOnlyList<string>? _plannedTestFiles;
    private readonly IReadOnlyList<string> _treeFiles;

    public TestSourceResolver(
        IReadOnlyList<string>? plannedTests,
        IReadOnlyList<string>? plannedTestFiles,
        IReadOnlyList<string> treeFiles)
    {
        _plannedTests = plannedTests;
        _plannedTestFiles = plannedTestFiles;
        _treeFiles = treeFiles;
    }

    public string? Resolve(string testFolderName)
    {
        // The recorded lists are used only when they line up one to one; otherwise the index
        // pairing would be meaningless and the tree is scanned instead.
        if (_plannedTests is { } names && _plannedTestFiles is { } files && names.Count == files.Count)
            return FromRecord(names, files, testFolderName);

        return FromTree(testFolderName);
    }

    private string? FromRecord(
        IReadOnlyList<string> names,
        IReadOnlyList<string> files,
        string testFolderName)
    {
        for (int i = 0; i < names.Count; i++)
        {
            if (!string.Equals(names[i], testFolderName, StringComparison.Ordinal)) continue;
            // A recorded file that is no longer in the tree gives null rather than a stale path,
            // and the search stops at the first name match.
            if (!_treeFiles.Contains(files[i], StringComparer.Ordinal)) return null;

            return files[i];
        }

        return null;
    }

    private string? FromTree(string testFolderName)
    {
        string? match = null;

        foreach (string path in _treeFiles)
        {
            if (!IsTestFile(path, testFolderName)) continue;
            // A second matching file makes the answer ambiguous, so null is returned instead of
            // guessing.
            if (match != null) return null;

            match = path;
        }

        return match;
    }

    /// <summary>
    /// Compares the sanitized file stem, since folder names are derived from sanitized file names;
    /// the comparison is case-sensitive.
    /// </summary>
    private static bool IsTestFile(string relativePath, string testFolderName) =>
        TestTree.TestExtensions.Contains(Path.GetExtension(relativePath)) &&
        string.Equals(
            TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(relativePath)),
            testFolderName,
            StringComparison.Ordinal);

    public static List<string> FilesUnder(Folder root)
    {
        List<string> files = [];
        Collect(root, files);
        return files;
    }

    private static void Collect(Folder folder, List<string> into)
    {
        // Nodes that are neither files nor folders are skipped.
        foreach (Node node in folder.Nodes)
        {
            switch (node)
            {
                case BridaVan.TestCenter.Domain.File file:
                    into.Add(file.RelativePath);
                    break;
                case Folder sub:
                    Collect(sub, into);
                    break;
            }
        }
    }
}
