namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// The uncommitted changes of a project's tests, read straight from the attached git
/// repository. Scoped to the project folder — other projects in the same repository are
/// never included.
/// </summary>
public sealed record GitChangeSet(
    IReadOnlyList<GitChangedFile> Files,
    string Diff,
    bool Truncated)
{
    /// <summary>
    /// No changes at all — the clean working tree.
    /// </summary>
    public static GitChangeSet Empty { get; } = new([], string.Empty, false);

    /// <summary>
    /// The plain branch name HEAD points at, <c>null</c> when HEAD is detached.
    /// </summary>
    public string? Branch { get; init; }
}

/// <summary>
/// One test file changed in the working tree, project-relative, forward slashes.
/// </summary>
public sealed record GitChangedFile(string Path, GitFileState State);
