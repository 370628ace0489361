using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// File-convention helpers for the OperationRun test tree: discovery of test files,
/// special-step files (<c>rules.*</c>, <c>setup.*</c>, <c>teardown.*</c>), subgroups
/// (plain subfolders) and the chain of folders from the test root down to a folder.
/// </summary>
public static partial class TestTree
{
    /// <summary>Special-step filename stems (without extension), e.g. <c>setup.txt</c>, <c>teardown.md</c>.</summary>
    public const string SetupStem = "setup";

    /// <summary>Special-step filename stems (without extension), e.g. <c>setup.txt</c>, <c>teardown.md</c>.</summary>
    public const string TeardownStem = "teardown";

    /// <summary>Filename stems that are never ordinary steps (rule/setup/teardown file right there).</summary>
    public static readonly IReadOnlySet<string> SpecialStems = new HashSet<string>(StringComparer.Ordinal)
    {
        "rules",
        SetupStem,
        TeardownStem,
        "ui"
    };

    /// <summary>
    /// File extensions that count as tests. <c>.txt</c>/<c>.md</c> are step documents;
    /// <c>.pdf</c>/<c>.csv</c>/<c>.json</c> are files a test references (UI mappings,
    /// data tables, documents) — each identified solely by its extension.
    /// <c>rules.*</c>, <c>setup.*</c>, <c>teardown.*</c> are discovered separately (rules/setup/teardown).
    /// </summary>
    public static readonly IReadOnlyList<string> TestExtensions = [".txt", ".md", ".pdf", ".csv", ".json"];

    /// <summary>
    /// Extensions are tried in TestExtensions order and the first hit wins, so setup.txt takes
    /// precedence over setup.md; null when none exists.
    /// </summary>
    public static string? FindSpecialFile(string folder, string stem)
    {
        foreach (var ext in TestExtensions)
        {
            var candidate = Path.Combine(folder, stem + ext);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    public static string ReadFileContent(string filePath) =>
        // PDFs are binary — reading them as text would garble the prompt, so only a
        // reference to the file is returned.
        Path.GetExtension(filePath) == ".pdf"
            ? $"[PDF file: {filePath}]"
            : File.ReadAllText(filePath).Trim();

    /// <summary>
    /// Sorted ordinally, so "10.txt" comes before "2.txt". Both the extension and stem checks are
    /// case-sensitive.
    /// </summary>
    public static List<string> CollectTestFiles(string folder)
        => Directory.GetFiles(folder)
            .Where(f => TestExtensions.Contains(Path.GetExtension(f)) && !SpecialStems.Contains(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

    /// <summary>Immediate subfolders of <paramref name="folder"/>, one level.</summary>
    public static List<string> CollectSubgroups(string folder)
        => Directory.GetDirectories(folder)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();

    /// <summary>Every test file in this folder and all subfolders (recursive), own files first.</summary>
    public static List<string> CollectAllTestFiles(string folder)
    {
        var result = CollectTestFiles(folder);
        // Depth-first: this folder's files, then each subfolder's whole tree in ordinal order.
        foreach (var dir in CollectSubgroups(folder))
        {
            result.AddRange(CollectAllTestFiles(dir));
        }
        return result;
    }

    /// <summary>
    /// The folders applying to <paramref name="folder"/>, ordered root-first: the root
    /// followed by each folder down to and including <paramref name="folder"/>.
    /// Returns an empty list when <paramref name="folder"/> is not within the root.
    /// </summary>
    public static List<string> CollectFolderChain(string folder, string testRoot)
    {
        // This check ensures the walk below reaches the root instead of running up to the drive
        // root.
        if (!IsWithin(folder, testRoot))
        {
            return [];
        }

        // Separators are trimmed so "/t/" and "/t" compare equal in the loop.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(testRoot));
        var chain = new List<string>();

        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        while (true)
        {
            chain.Add(current);
            if (string.Equals(current, root, StringComparison.Ordinal))
            {
                break;
            }

            var parent = Path.GetDirectoryName(current);
            // At a drive or file-system root there is no parent left to step to.
            if (parent is null || string.Equals(parent, current, StringComparison.Ordinal))
            {
                break;
            }

            current = parent;
        }

        // Built leaf-first, returned root-first: root /t and folder /t/a/b give [/t, /t/a,
        // /t/a/b].
        chain.Reverse();
        return chain;
    }

    public static bool IsWithin(string path, string root)
    {
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A folder counts as within itself.
        return string.Equals(fullPath, fullRoot, StringComparison.Ordinal)
               || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Each unsafe character, whitespace included, becomes one underscore, so the length is kept:
    /// "a b:c" becomes "a_b_c".
    /// </summary>
    public static string SanitizeFilename(string name) => UnsafeFilenameChars().Replace(name, "_");

    [GeneratedRegex(@"[<>:""/\\|?*\x00-\x1f\s]")]
    private static partial Regex UnsafeFilenameChars();
}
