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

/// <summary>
/// Human-readable ETA of the form <c>~12s</c> / <c>~15m</c> / <c>~2m 4s</c>.
/// </summary>
public static class EtaLabel
{
    /// <summary>Within a minute, whole seconds.</summary>
    private static readonly TimeSpan MinuteBoundary = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Within a minute the ETA counts in whole seconds (<c>~12s</c>, <c>~5s</c>, …); from a minute on it
    /// counts in whole minutes, with a seconds suffix when non-zero (<c>~15m</c>, <c>~2m 4s</c>).
    /// Anything under a second reads <c>~1s</c>.
    /// </summary>
    public static string Format(TimeSpan eta)
    {
        // This also catches zero and negative spans, so an overdue run still reads "~1s".
        if (eta < TimeSpan.FromSeconds(1))
        {
            return "~1s";
        }
        if (eta < MinuteBoundary)
        {
            // The value is truncated, not rounded, so 59.9s reads "~59s".
            return $"~{(int)eta.TotalSeconds}s";
        }

        // Whole minutes are truncated and the leftover seconds come from the Seconds component, so
        // 124s gives "~2m 4s".
        var minutes = (int)eta.TotalMinutes;
        var seconds = eta.Seconds;
        return seconds == 0 ? $"~{minutes}m" : $"~{minutes}m {seconds}s";
    }
}
