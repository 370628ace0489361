using System.Globalization;
using LibGit2Sharp;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// Reads the agent's uncommitted test changes — the source of the commit message dialog's
/// body. Built on LibGit2Sharp rather than git commands.
///
/// <para>
/// The diff is the HEAD→working-tree diff (index and working directory together), so
/// staged and unstaged changes are not told apart.
/// </para>
/// </summary>
internal static class GitChangeReader
{
    /// <summary>
    /// Truncation caps for the diff handed to the agent as commit message context.
    /// </summary>
    internal const int MaxCharsPerFile = 4000;
    /// <summary>
    /// The total cap is six times the per-file cap, so at least five full-size file bodies fit,
    /// each with its header.
    /// </summary>
    internal const int MaxTotalChars = 24_000;

    /// <summary>
    /// Content larger than this (either side of a file) is omitted with a placeholder
    /// instead of diffed — no point feeding megabytes of context to the agent. The omitted
    /// files are still listed.
    /// </summary>
    internal const long MaxDiffBytes = 256 * 1024;

    /// <summary>
    /// The lines of unchanged context around each change in the diff.
    /// </summary>
    const int DiffContextLines = 2;

    /// <summary>
    /// The test agent's secrets folder — file-level placeholder, see <see cref="IsSecret"/>.
    /// </summary>
    const string SecretsFolder = "secrets/";

    /// <summary>
    /// Marker line shown when the total cap cut the diff off.
    /// </summary>
    private const string TruncatedMarker = "… (diff truncated)";

    /// <summary>
    /// The bytes-to-kilobytes divisor for the omitted-content placeholder.
    /// </summary>
    private const long BytesPerKilobyte = 1024;

    /// <summary>
    /// Builds the change set of the attached repository's project folder, diffed against
    /// the current commit.
    /// </summary>
    public static GitChangeSet Read(Repository repo, string projectRoot)
    {
        // Snapshot keys are project-relative. Adding this prefix turns them into the
        // repo-root-relative paths that LibGit2Sharp expects.
        var prefix = GitSnapshotReader.ProjectPrefix(repo, projectRoot);
        // Sorting ignores case, so the diff order stays stable whatever order the snapshot
        // returns.
        var files = GitSnapshotReader.Read(repo, projectRoot).Files
            .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
            .Select(f => new GitChangedFile(f.Key, f.Value))
            .ToList();
        if (files.Count == 0)
        {
            return GitChangeSet.Empty;
        }

        // Files are omitted before diffing, so secret or oversized content is never loaded into a
        // patch at all.
        var (omitted, sizeTruncated) = OmittedContent(repo, prefix, files);
        var diffPaths = files
            .Where(f => !omitted.ContainsKey(f.Path))
            .Select(f => prefix + f.Path)
            .ToList();
        // When every file is omitted, no diff runs, and each body comes from its placeholder.
        var patch = diffPaths.Count == 0
            ? null
            : repo.Diff.Compare<Patch>(
                repo.Head.Tip?.Tree,
                DiffTargets.Index | DiffTargets.WorkingDirectory,
                diffPaths,
                new ExplicitPathsOptions { ShouldFailOnUnmatchedPath = false },
                new LibGit2Sharp.CompareOptions { ContextLines = DiffContextLines });
        try
        {
            // The patch must stay alive while Render reads its entries. That is why it is disposed
            // only in the finally block.
            var (diffText, diffTruncated) = Render(files, omitted, path => patch?[prefix + path]);
            return new GitChangeSet(files, diffText, sizeTruncated || diffTruncated)
            {
                Branch = repo.Info.IsHeadDetached ? null : repo.Head.FriendlyName,
            };
        }
        finally
        {
            // Disposal runs even if rendering throws.
            patch?.Dispose();
        }
    }

    /// <summary>
    /// Placeholder instead of content, keyed by project-relative path: secret files, and
    /// files whose content is too large to be worth feeding to the agent.
    /// </summary>
    private static (Dictionary<string, string> Omitted, bool SizeTruncated) OmittedContent(
        Repository repo, string prefix, IEnumerable<GitChangedFile> files)
    {
        var omitted = new Dictionary<string, string>(StringComparer.Ordinal);
        var sizeTruncated = false;
        foreach (var path in files.Select(f => f.Path))
        {
            if (IsSecret(path))
            {
                // Secret files never set the truncated flag. They are withheld by design, not cut
                // for size.
                omitted[path] = "(secret file — content withheld)\n";
            }
            else if (LargestSide(repo, prefix + path) is { } size and > MaxDiffBytes)
            {
                // The invariant culture keeps the separator fixed. For example, 300000 bytes
                // becomes "292 KB" by integer division.
                omitted[path] = string.Create(
                    CultureInfo.InvariantCulture,
                    $"(large file, {size / BytesPerKilobyte:N0} KB — content omitted)\n");
                sizeTruncated = true;
            }
        }

        return (omitted, sizeTruncated);
    }

    /// <summary>
    /// Renders the per-file diff bodies, per-file capped with a marker, bounded by the
    /// total cap — the rest is dropped with a marker.
    /// </summary>
    private static (string Diff, bool Truncated) Render(
        IEnumerable<GitChangedFile> files,
        Dictionary<string, string> omitted,
        Func<string, PatchEntryChanges?> entryOf)
    {
        var text = new System.Text.StringBuilder();
        var truncated = false;
        foreach (var file in files)
        {
            // Every file gets a header, even one whose body is empty.
            var header = $"--- {file.Path} ({file.State.ToString().ToLowerInvariant()})\n";
            var body = omitted.TryGetValue(file.Path, out var placeholder)
                ? placeholder
                : Body(entryOf(file.Path));
            // The marker is added after cutting, so a capped body can be slightly longer than
            // MaxCharsPerFile.
            if (body.Length > MaxCharsPerFile)
            {
                body = body[..MaxCharsPerFile] + $"\n{TruncatedMarker}\n";
                truncated = true;
            }

            // A file that would overflow the total is dropped whole, and so are all files after
            // it. Bodies are never partly cut to fit the total.
            if (text.Length + header.Length + body.Length > MaxTotalChars)
            {
                text.AppendLine(TruncatedMarker);
                return (text.ToString(), true);
            }

            text.Append(header).Append(body);
        }

        return (text.ToString(), truncated);
    }

    /// <summary>
    /// The patch text for one entry: a placeholder for binaries, the patch otherwise; empty
    /// when there is no entry.
    /// </summary>
    private static string Body(PatchEntryChanges? entry) =>
        entry?.IsBinaryComparison == true ? "(binary file)\n" : entry?.Patch ?? string.Empty;

    /// <summary>
    /// The largest of the HEAD, index and working-tree sizes of a repo-root-relative path.
    /// </summary>
    private static long LargestSide(Repository repo, string repoRelativePath)
    {
        // HEAD is null in an empty repository, so that side counts as size 0. Sizes come from
        // object metadata, so blobs are not read.
        var head = repo.Head.Tip?[repoRelativePath];
        var headSize = head?.TargetType == TreeEntryTargetType.Blob
            ? repo.ObjectDatabase.RetrieveObjectMetadata(head.Target.Id)?.Size ?? 0
            : 0;
        var entry = repo.Index[repoRelativePath];
        var indexSize = entry is null ? 0 : repo.ObjectDatabase.RetrieveObjectMetadata(entry.Id)?.Size ?? 0;
        // A file deleted from the working tree counts as size 0, so its size comes from the HEAD
        // or index side.
        var full = Path.Combine(repo.Info.WorkingDirectory, repoRelativePath);
        var workingSize = File.Exists(full) ? new FileInfo(full).Length : 0L;
        return Math.Max(headSize, Math.Max(indexSize, workingSize));
    }

    /// <summary>
    /// Whether the path lies in the agent's secrets folder or is a .env file.
    /// </summary>
    private static bool IsSecret(string projectRelativePath) =>
        projectRelativePath.StartsWith(SecretsFolder, StringComparison.OrdinalIgnoreCase) ||
        Path.GetFileName(projectRelativePath)
            .StartsWith(".env", StringComparison.OrdinalIgnoreCase);
}
