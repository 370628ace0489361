namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Converts between absolute paths and project-relative keys.
/// </summary>
public static class ProjectPaths
{
    /// <summary>Project-relative path with forward slashes — keys must look identical on every OS.</summary>
    public static string Relative(string projectRoot, string fullPath) =>
        Path.GetRelativePath(projectRoot, fullPath).Replace('\\', '/');

    /// <summary>Absolute path for a project-relative (possibly forward-slashed) key.</summary>
    public static string Absolute(string projectRoot, string relativePath) =>
        Path.GetFullPath(Path.Combine(projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
}
