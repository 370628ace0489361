using BridaVan.Persistence;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Projects.Extending;

/// <summary>The custom tools of the project; every one is a C# file in <c>utils/custom_tools/</c>.</summary>
public static class ProjectCustomTools
{
    /// <summary>The folder of the custom tools, relative to the project root.</summary>
    public const string FolderPath = "utils/custom_tools";

    private const string Extension = ".cs";

    /// <summary>The project path of the custom tool <paramref name="name"/>, once checked for deletion.</summary>
    /// <exception cref="ProjectOperationException"><paramref name="name"/> is no custom tool of the project.</exception>
    public static string CheckDelete(ProjectRoot root, string name)
    {
        // A file that no longer exists is refused as no tool rather than treated as already
        // deleted.
        var (path, missing) = ProjectFileStore.CheckDelete(root, PathOf(name));
        if (!missing) return path;
        throw NoTool(name);
    }

    /// <summary>Deletes the custom tool <paramref name="name"/> if it is still at <paramref name="expected"/>.</summary>
    public static async Task DeleteAsync(ProjectRoot root, string name, Revision expected, CancellationToken cancellationToken = default)
    {
        // The path is checked first so a bad name is refused before the store compares the
        // revision.
        var path = CheckDelete(root, name);
        await ProjectFileStore.DeleteAsync(root, path, expected, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Deletes the custom tool <paramref name="name"/> without a revision to compare.</summary>
    public static Task DeleteFromAppAsync(ProjectRoot root, string name, CancellationToken cancellationToken = default) =>
        ProjectFileStore.DeleteFromAppAsync(root, PathOf(name), cancellationToken);

    /// <summary>The project path of a tool: a <c>.cs</c> directly in <see cref="FolderPath"/>.</summary>
    private static string PathOf(string name)
    {
        // A name may be given bare or with the folder prefix: "a.cs" and "utils/custom_tools/a.cs"
        // both map to the same path.
        var path = Node.NormalizePath(name);
        var file = path.StartsWith(FolderPath + "/", StringComparison.Ordinal) ? path[(FolderPath.Length + 1)..] : path;
        // Any '/' left after the prefix means a subfolder or a path outside the folder; only a
        // plain .cs file directly in the folder passes, with the extension matched ignoring case.
        if (file.Length is 0 || file.Contains('/') || file is "." or ".." || !file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            throw NoTool(name);
        return $"{FolderPath}/{file}";
    }

    private static ProjectOperationException NoTool(string name) =>
        ProjectOperationException.Refused(ProjectRefusal.OutsideProject, $"'{name}' is no custom tool. A custom tool is a .cs file in {FolderPath}/.");
}
