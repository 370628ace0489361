namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Reads the source code of a tests-for-agents run: the system the agent just drove, point for point.
/// </summary>
/// <remarks>
/// The folder is read once, when the wizard opens. The reading is bounded two ways, per file and over the whole, so a
/// folder that holds something unexpected cannot blow out the forge's prompt. Generated and vendored folders are left
/// out; a build's output is neither the run nor the system.
/// </remarks>
public static class ExampleSourceReader
{
    /// <summary>
    /// The total a run's source may run to, in characters. Past it, the rest of the files are named, not sent.
    /// </summary>
    public const int MaxTotalChars = 200_000;

    /// <summary>
    /// The most one file may run to, in characters. A bigger file is skipped whole, not cut short.
    /// </summary>
    public const int MaxFileChars = 64_000;

    /// <summary>
    /// The most files gathered. A run's system is a handful of files; past this the folder is the wrong one.
    /// </summary>
    public const int MaxFiles = 200;

    /// <summary>
    /// Matched against a folder's own name at any depth, case-insensitively, so "Bin" or "OBJ" are
    /// passed over too; a file of one of these names is not affected.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin",
        "obj",
        ".git",
        ".svn",
        ".hg",
        ".vs",
        ".vscode",
        ".idea",
        "node_modules",
        "packages",
        "dist",
        "build",
        "out",
        "target",
        "__pycache__",
        ".venv",
        "venv",
        ".mypy_cache",
        ".pytest_cache",
        "TestResults",
        ".gradle",
        "Pods",
    };

    /// <summary>
    /// The file types folded into an example, by extension. Source and the files that configure it; not media, not build output.
    /// </summary>
    public static readonly IReadOnlySet<string> CodeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".cs",
        ".csproj",
        ".fs",
        ".fsproj",
        ".vb",
        ".razor",
        ".py",
        ".ts",
        ".tsx",
        ".js",
        ".jsx",
        ".java",
        ".kt",
        ".kts",
        ".scala",
        ".c",
        ".h",
        ".cpp",
        ".hpp",
        ".cc",
        ".m",
        ".mm",
        ".go",
        ".rs",
        ".rb",
        ".php",
        ".swift",
        ".sh",
        ".bash",
        ".ps1",
        ".psm1",
        ".bat",
        ".cmd",
        ".sql",
        ".proto",
        ".graphql",
    };

    /// <summary>
    /// Everything readable: the code types plus the configuration and text files around them.
    /// CodeExtensions alone decides IsSourceCode; this wider set decides what a folder walk picks
    /// up.
    /// </summary>
    private static readonly HashSet<string> SourceExtensions = new(
        [
            .. CodeExtensions,
            ".json",
            ".xml",
            ".yaml",
            ".yml",
            ".toml",
            ".ini",
            ".cfg",
            ".conf",
            ".props",
            ".targets",
            ".md",
            ".txt",
            ".rst",
        ],
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Reads the points-of-contact folder. A quarrel with the machine is not this code's business to sort out and pass
    /// on, it is reported on the example: empty, or skipped files named.
    /// </summary>
    public static async Task<ExampleSource> ReadAsync(
        string? folderPath,
        CancellationToken cancellationToken = default
    )
    {
        // Surrounding quotes are stripped so a path pasted from a shell or explorer still
        // resolves; null, blank or just-quotes all give None.
        var root = (folderPath ?? "").Trim().Trim('"');
        if (root.Length == 0)
            return ExampleSource.None;

        // A named but missing folder keeps its path on the result, so the caller can say which
        // folder was not found.
        if (!Directory.Exists(root))
            return ExampleSource.None with
            {
                FolderPath = root,
            };

        var files = new List<ExampleSourceFile>();
        var skipped = new List<string>();
        long total = 0;

        foreach (var path in EnumerateSourceFiles(root))
        {
            // Checked per file, so a large walk can be abandoned between reads; the walk itself
            // has already run to the end by now.
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');

            // Past the file limit the remaining files are still walked and named, never read, so
            // the skip list shows everything left out.
            if (files.Count >= MaxFiles)
            {
                skipped.Add($"{relative} (file limit of {MaxFiles} reached)");
                continue;
            }

            string text;
            try
            {
                // The whole file is read before its size is known; a file over the per-file limit
                // is still read in full once, then dropped.
                text = await File.ReadAllTextAsync(path, cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                skipped.Add($"{relative} (unreadable: {e.Message})");
                continue;
            }

            // An oversized file is skipped whole rather than cut, so no partial source ever
            // reaches the prompt.
            if (text.Length > MaxFileChars)
            {
                skipped.Add($"{relative} (over the {MaxFileChars:N0}-character per-file limit)");
                continue;
            }

            // A file that would push the total over is skipped, but later smaller files may still
            // fit. With 190,000 gathered, a 15,000-character file is skipped and a following
            // 8,000-character one is taken.
            if (total + text.Length > MaxTotalChars)
            {
                skipped.Add($"{relative} (over the {MaxTotalChars:N0}-character total limit)");
                continue;
            }

            files.Add(new ExampleSourceFile(relative, text));
            total += text.Length;
        }

        return new ExampleSource(root, files, skipped, total);
    }

    /// <summary>
    /// Every file under the folder whose type is worth reading, skipping build and vendored folders, in a deterministic order.
    /// </summary>
    private static IEnumerable<string> EnumerateSourceFiles(string root)
    {
        var found = new List<string>();

        void Walk(string directory, List<string> into)
        {
            // A folder that cannot be listed is passed over silently, with nothing added to the
            // skip list, and its subfolders are not walked either.
            var files = SafeGetFiles(directory);
            if (files is null)
                return;

            foreach (var file in files.Where(f => SourceExtensions.Contains(Path.GetExtension(f))))
                into.Add(file);

            var folders = SafeGetDirectories(directory);
            if (folders is null)
                return;

            foreach (var folder in folders)
            {
                var name = Path.GetFileName(folder);
                if (SkippedDirectories.Contains(name))
                    continue;
                Walk(folder, into);
            }
        }

        Walk(root, found);
        // Ordinal sort of full paths makes the order, and so which files win the limits, the same
        // on every run regardless of how the file system lists entries.
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    /// <summary>
    /// The files of a folder, or null when the folder cannot be entered; such a folder is passed over.
    /// </summary>
    private static string[]? SafeGetFiles(string directory)
    {
        try
        {
            return Directory.GetFiles(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string[]? SafeGetDirectories(string directory)
    {
        try
        {
            return Directory.GetDirectories(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a file is one the forge can act on by itself, when the operator pointed it at one instead of a folder.
    /// </summary>
    public static bool IsSourceCode(string name) => CodeExtensions.Contains(Path.GetExtension(name));
}
