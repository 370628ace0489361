namespace BridaVan.Persistence;

/// <summary>
/// The folder a project's files belong to — a typed path, validated by <see cref="Of"/> to be an absolute folder path.
/// Nothing validates that the folder exists.
/// </summary>
public sealed record ProjectRoot
{
    private ProjectRoot(string path) =>
        Path = path;

    /// <summary>A project's folder, validated.</summary>
    public string Path { get; }

    /// <summary>The project root for <paramref name="path"/>: an absolute path, normalized without a trailing separator.</summary>
    public static ProjectRoot Of(string path)
    {
        // Whitespace-only input counts as empty.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A project root needs a folder path.", nameof(path));
        }

        // Relative and drive-relative paths are rejected here rather than resolved against the
        // working directory.
        if (!System.IO.Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException($"A project root is an absolute folder path, not '{path}'.", nameof(path));
        }

        // GetFullPath collapses segments such as "..", and trimming the trailing separator keeps
        // "C:\p\" and "C:\p" equal; a root such as "C:\" keeps its separator.
        return new ProjectRoot(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)));
    }

    /// <summary>The project's <paramref name="relativePath"/>, under its folder.</summary>
    public string Under(string relativePath) => System.IO.Path.Combine(Path, relativePath);

    /// <summary>Windows folders compare without case: the same folder written two ways is one project.</summary>
    public bool Equals(ProjectRoot? other) => other is not null
                                              && string.Equals(Path, other.Path, Comparison);

    // The same comparison Equals uses.
    public override int GetHashCode() => Path.GetHashCode(Comparison);

    public override string ToString() => Path;

    /// <summary>
    /// Equals and GetHashCode must share this comparison, or equal roots could hash apart in sets
    /// and dictionaries.
    /// </summary>
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
