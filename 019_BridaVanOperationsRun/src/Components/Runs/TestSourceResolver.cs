using System.IO;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Decides which test file a Runs-tree test row names, for the run marker add/clear.
/// </summary>
/// <remarks>
/// The run record fixes which tests ran and the order they were planned in: the freshest answer, parallel
/// and sequential alike, however the tree changed since. It matches by position and never by sanitized name,
/// since under parallel pytest node ids the two stop agreeing; where the pairing is absent or no longer adds
/// up, the tree becomes the answer. Many files can carry one name in different directories, so matching by
/// name alone names a file that never ran.
/// </remarks>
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

    /// <summary>The project-relative file a test row names, or null when it stands on none.</summary>
    public string? Resolve(string testFolderName)
    {
        // The record is used only when both lists exist and have the same length; a length
        // mismatch means positions no longer pair, so the tree decides instead.
        if (_plannedTests is { } names && _plannedTestFiles is { } files && names.Count == files.Count)
            return FromRecord(names, files, testFolderName);

        return FromTree(testFolderName);
    }

    private string? FromRecord(IReadOnlyList<string> names, IReadOnlyList<string> files, string testFolderName)
    {
        // The first planned position with this exact name wins.
        for (var i = 0; i < names.Count; i++)
        {
            if (!string.Equals(names[i], testFolderName, StringComparison.Ordinal)) continue;

            // A file moved or deleted since is not an answer to name: the add would write into a folder
            // that no longer exists.
            return _treeFiles.Contains(files[i], StringComparer.Ordinal) ? files[i] : null;
        }

        // A test not in the record names no file, and the tree is not tried.
        return null;
    }

    private string? FromTree(string testFolderName)
    {
        string? match = null;
        foreach (var relativePath in _treeFiles)
        {
            if (!IsTestFile(relativePath, testFolderName)) continue;
            // A second file with the same sanitized name makes the answer ambiguous, so none is
            // given rather than guessing.
            if (match is not null) return null;

            match = relativePath;
        }

        return match;
    }

    /// <summary>
    /// Both the extension and the sanitized stem must match, compared ordinally.
    /// </summary>
    private static bool IsTestFile(string relativePath, string testFolderName) =>
        TestTree.TestExtensions.Contains(Path.GetExtension(relativePath))
        && string.Equals(TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(relativePath)), testFolderName,
            StringComparison.Ordinal);

    /// <summary>All file paths under <paramref name="root"/>, relative to the project root.</summary>
    public static List<string> FilesUnder(Folder root)
    {
        var files = new List<string>();
        Collect(root, files);
        return files;
    }

    private static void Collect(Folder folder, List<string> into)
    {
        // Nodes that are neither file nor folder are skipped; folder paths themselves are not
        // listed.
        foreach (var node in folder.Nodes)
            switch (node)
            {
                case File file:
                    into.Add(file.RelativePath);
                    break;
                case Folder subFolder:
                    Collect(subFolder, into);
                    break;
            }
    }
}
