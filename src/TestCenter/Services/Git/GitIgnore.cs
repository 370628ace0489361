using System.Threading;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
///     Reading and writing the repo's .gitignore. Editing the file directly — an append, or
///     dropping the matching lines back out — is the clean way to do this: commit and push
///     already carry it, so those consequences need no separate git-config plumbing, and the
///     file is shared with the terminal in case the same changes are made there.
/// </summary>
public static class GitIgnore
{
    public const string FileName = ".gitignore";

    /// <summary>
    ///     True when <paramref name="folder" /> is named in the file's <b>root</b>: a bare name,
    ///     with or without trailing slashes. A name with a slash inside it ("a/b") names a nested
    ///     path, and a negated line ("!x") re-includes rather than ignores — neither is "this
    ///     folder is ignored", so neither counts.
    /// </summary>
    public static bool Lists(string projectRoot, string folder)
    {
        var file = Path.Combine(projectRoot, FileName);
        // A missing file lists nothing. ReadLines stops at the first matching line.
        return File.Exists(file) && File.ReadLines(file).Any(line => Matches(line, folder));
    }

    /// <summary>
    ///     Appends <c>/<paramref name="folder" />/</c> to the root <c>.gitignore</c>, creating the
    ///     file if need be and keeping the lines already there. A no-op if the folder is already
    ///     listed.
    /// </summary>
    public static async Task AddAsync(string projectRoot, string folder, CancellationToken cancellationToken = default)
    {
        // Checking first keeps repeated adds from writing duplicate lines.
        if (Lists(projectRoot, folder))
        {
            return;
        }

        var file = Path.Combine(projectRoot, FileName);
        var existing = File.Exists(file) ? await File.ReadAllTextAsync(file, cancellationToken) : "";

        // On its own line even when the file's last line lacks a trailing newline — appending
        // straight on would glue this entry onto that line.
        var separator = existing.Length == 0 || existing.EndsWith('\n') ? "" : "\n";

        // The leading slash limits the pattern to the root and the trailing one to directories.
        // Matches trims both, so Lists still finds the entry.
        await File.AppendAllTextAsync(file, separator + $"/{folder}/\n", cancellationToken);
    }

    /// <summary>
    ///     Drops the root <c>.gitignore</c> lines naming <paramref name="folder" />. Every other
    ///     line — comments, other patterns, negations, lines for nested paths — is written back
    ///     untouched. Leaves the file be if it doesn't name the folder.
    /// </summary>
    public static async Task RemoveAsync(string projectRoot, string folder, CancellationToken cancellationToken = default)
    {
        if (!Lists(projectRoot, folder))
        {
            return;
        }

        var file = Path.Combine(projectRoot, FileName);
        var kept = (await File.ReadAllLinesAsync(file, cancellationToken)).Where(line => !Matches(line, folder)).ToList();

        // Rewrites with LF line breaks and a single trailing newline, whatever the file used
        // before. If no lines remain, the file is left empty.
        await File.WriteAllTextAsync(file, kept.Count == 0 ? "" : string.Join('\n', kept) + "\n", cancellationToken);
    }

    /// <summary>True when <paramref name="line" /> is a plain "<paramref name="folder" />/" pattern.</summary>
    private static bool Matches(string line, string folder) => line.Trim().Trim('/') == folder;
}
