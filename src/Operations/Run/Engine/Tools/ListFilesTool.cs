using System.Text.Json.Nodes;

using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>List files (and a directory's contents) relative to a base directory.</summary>
public sealed class ListFilesTool : Tool
{
    private readonly string _baseDir;

    public ListFilesTool(string baseDir) : base(
        name: ToolNaming.Unique("list_files_tool"),
        description:
        $"Lists files and directories in a directory on the filesystem. The base directory is set to '{Path.GetFullPath(baseDir)}' during tool initialization. "
        + "All directory paths are relative to this base directory. Use this tool to explore the filesystem structure, discover available files and directories, "
        + "or navigate the directory tree during execution.",
        inputSchema: new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["directory_path"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        $"The relative path of the directory to list. The path is relative to the base directory '{Path.GetFullPath(baseDir)}' specified during tool initialization. "
                        + $"For example, if directory_path is 'output', the directory will be listed from '{Path.GetFullPath(baseDir)}/output'. If not specified or empty, lists the base directory '{Path.GetFullPath(baseDir)}' itself.",
                },
                ["recursive"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] =
                        "Whether to list files recursively in subdirectories. If `True`, all files and directories in subdirectories will be included. "
                        + "If `False` or not specified, only files and directories in the specified directory will be listed.",
                },
            },
            ["required"] = new JsonArray(),
        }
    )
    {
        _baseDir = baseDir;
        IsCacheable = true;
    }

    public override ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing or null directory_path lists the base itself.
        var directoryPath = input["directory_path"]?.GetValue<string>() ?? "";
        var recursive = input["recursive"]?.GetValue<bool>() ?? false;

        // Path.Combine drops the base when directory_path is rooted, and GetFullPath collapses
        // "..". The containment check must therefore run on this resolved path, not on the raw
        // input.
        var absoluteDirPath = directoryPath.Length > 0 ? Path.GetFullPath(Path.Combine(_baseDir, directoryPath)) : Path.GetFullPath(_baseDir);

        var baseFullPath = Path.GetFullPath(_baseDir);
        if (!IsWithinBase(baseFullPath, absoluteDirPath))
        {
            throw new ArgumentException($"Path is outside the base directory: {absoluteDirPath}");
        }

        RequireDirectory(absoluteDirPath);

        // The ordinal sort gives the same listing on every call, whatever the enumeration order or
        // culture.
        var entries = Directory
            .EnumerateFileSystemEntries(absoluteDirPath, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => Describe(p, baseFullPath))
            .ToList();

        if (entries.Count == 0)
        {
            return ValueTask.FromResult(ToolResult.FromText($"Directory {absoluteDirPath} is empty."));
        }

        return ValueTask.FromResult(ToolResult.FromText($"Contents of {absoluteDirPath}:\n\n" + string.Join("\n", entries)));
    }

    private static void RequireDirectory(string absoluteDirPath)
    {
        // This is checked before existence so that a file path reports "not a directory" instead
        // of "not found".
        if (File.Exists(absoluteDirPath))
        {
            throw new InvalidOperationException($"Path is not a directory: {absoluteDirPath}");
        }
        if (!Directory.Exists(absoluteDirPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {absoluteDirPath}");
        }
    }

    private static bool IsWithinBase(string baseFullPath, string fullPath)
    {
        var relative = Path.GetRelativePath(baseFullPath, fullPath);
        // GetRelativePath gives ".." or "../x" for a path above the base, and a rooted path when
        // no relative form exists, such as another drive. Matching ".." plus a separator still
        // allows a name like "..data" inside the base.
        return !(relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative));
    }

    /// <summary>
    /// Entries are shown relative to the base, not to the listed folder, matching how
    /// directory_path is given. Anything that is not a directory is labelled a file.
    /// </summary>
    private static string Describe(string path, string baseFullPath)
    {
        var isDir = Directory.Exists(path);
        return $"{(isDir ? "directory" : "file")}: {Path.GetRelativePath(baseFullPath, path)}";
    }
}
