using LibGit2Sharp;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>Pure conversion of a repository into an immutable snapshot of git state.</summary>
internal static class GitSnapshotReader
{
    /// <summary>
    /// Bits meaning a change is already staged. Classify tests a status against these and the
    /// working-tree set.
    /// </summary>
    private const FileStatus IndexFlags =
        FileStatus.NewInIndex | FileStatus.ModifiedInIndex | FileStatus.DeletedFromIndex |
        FileStatus.RenamedInIndex | FileStatus.TypeChangeInIndex;

    private const FileStatus WorkingTreeFlags =
        FileStatus.NewInWorkdir | FileStatus.ModifiedInWorkdir | FileStatus.DeletedFromWorkdir |
        FileStatus.TypeChangeInWorkdir | FileStatus.RenamedInWorkdir;

    public static GitSnapshot Read(Repository repo, string projectRoot)
    {
        var prefix = ProjectPrefix(repo, projectRoot);
        var (files, hasIndexChanges, hasWorkingTreeChanges) = ChangedFiles(repo, prefix);
        var dirty = FoldersOf(files.Keys);
        var conflicts = ConflictPaths(repo);
        var head = repo.Head;

        return new GitSnapshot
        {
            Loaded = true,
            IsRepo = true,
            Branch = head.FriendlyName,
            IsDetached = repo.Info.IsHeadDetached,
            HasRemote = repo.Network.Remotes.Any(),
            HasUpstream = head.IsTracking,
            Ahead = head.TrackingDetails.AheadBy ?? 0,
            Behind = head.TrackingDetails.BehindBy ?? 0,
            MergeInProgress = repo.Info.CurrentOperation == CurrentOperation.Merge,
            Files = files,
            HasIndexChanges = hasIndexChanges,
            HasWorkingTreeChanges = hasWorkingTreeChanges,
            DirtyFolders = dirty,
            Conflicts = conflicts
        };
    }

    /// <summary>
    ///     The selected folder's path inside the repository, normalised to forward slashes
    ///     with a trailing one, or empty when the folder *is* the repository root. Every path
    ///     below is made relative to this prefix so nothing outside the project ever surfaces.
    /// </summary>
    public static string ProjectPrefix(Repository repo, string projectRoot)
    {
        var relative = Path.GetRelativePath(repo.Info.WorkingDirectory, projectRoot);

        return relative == "." ? string.Empty : relative.Replace('\\', '/') + "/";
    }

    private static (Dictionary<string, GitFileState> Files, bool HasIndexChanges, bool HasWorkingTreeChanges) ChangedFiles(
        Repository repo,
        string prefix)
    {
        var files = new Dictionary<string, GitFileState>(StringComparer.OrdinalIgnoreCase);
        var hasIndexChanges = false;
        var hasWorkingTreeChanges = false;

        // Ignored files are left out. Untracked folders are walked, so each new file appears as
        // its own entry.
        var status = repo.RetrieveStatus(new StatusOptions { IncludeIgnored = false, RecurseUntrackedDirs = true });

        foreach (var entry in status)
        {
            // An entry with none of the mapped bits, such as an unchanged or ignored one, yields
            // null and is skipped.
            if (MapState(entry.State) is not { } state)
            {
                continue;
            }

            var path = entry.FilePath;

            if (prefix.Length > 0)
            {
                // Case-insensitive, like the dictionary's comparer. Paths outside the project
                // folder never enter the snapshot.
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                path = path[prefix.Length..];
            }

            // Example: "app/ui/a.cs" with prefix "app/ui/" is stored as "a.cs". Files and
            // DirtyFolders both use these relative keys.
            files[path] = state;

            // Uses the raw state, not the mapped one, so a file that is both staged and edited
            // sets both flags.
            var (hasIndex, hasTree) = Classify(entry.State);
            hasIndexChanges |= hasIndex;
            hasWorkingTreeChanges |= hasTree;
        }

        return (files, hasIndexChanges, hasWorkingTreeChanges);
    }

    /// <summary>
    ///     Splits a status entry's flag bits into whether any change is already in the
    ///     staging area (index) and whether any differs from it (working tree)
    ///     — separately, because <c>git commit</c> records only the first while
    ///     <c>git commit -a</c> also records the second. Pure and internal so tests cover
    ///     the flag semantics without spinning up a repository.
    /// </summary>
    internal static (bool IndexChanges, bool WorkingTreeChanges) Classify(FileStatus s)
    {
        // A conflicted entry counts toward neither column.
        if (s.HasFlag(FileStatus.Conflicted))
        {
            return (false, false);
        }

        return ((s & IndexFlags) != 0, (s & WorkingTreeFlags) != 0);
    }

    private static HashSet<string> FoldersOf(IEnumerable<string> paths)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in paths)
        {
            var cursor = path;
            int slash;

            // Adds every ancestor folder: "a/b/c.txt" adds "a/b" and "a". A top-level file adds
            // nothing, and "> 0" also stops at a leading slash.
            while ((slash = cursor.LastIndexOf('/')) > 0)
            {
                cursor = cursor[..slash];
                folders.Add(cursor);
            }
        }

        return folders;
    }

    /// <summary>
    /// A conflict may lack any of its three sides, so the path comes from the first side present.
    /// Sorting gives a stable order.
    /// </summary>
    private static List<string> ConflictPaths(Repository repo) => repo.Index.Conflicts
        .Select(c => (c.Ours ?? c.Theirs ?? c.Ancestor)?.Path)
        .Where(p => !string.IsNullOrEmpty(p))
        .Cast<string>()
        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    ///     The whole repository's status, not just the project prefix. Untracked files do
    ///     not count.
    /// </summary>
    public static bool HasUncommittedChanges(Repository repo)
    {
        var status = repo.RetrieveStatus(new StatusOptions { IncludeIgnored = false });

        // Conflicted, staged, deleted, renamed and modified tracked files count. Untracked files
        // do not.
        return status.Any(e => MapState(e.State) is { } state && state != GitFileState.Untracked);
    }

    private static GitFileState? MapState(FileStatus s)
    {
        // The order sets precedence when several bits are set. For example,
        // NewInIndex|ModifiedInWorkdir reports Added, not Modified.
        if (s.HasFlag(FileStatus.Conflicted))
        {
            return GitFileState.Conflicted;
        }

        if (s.HasFlag(FileStatus.NewInIndex))
        {
            return GitFileState.Added;
        }

        if (s.HasFlag(FileStatus.NewInWorkdir))
        {
            return GitFileState.Untracked;
        }

        if (HasEither(s, FileStatus.DeletedFromIndex, FileStatus.DeletedFromWorkdir))
        {
            return GitFileState.Deleted;
        }

        if (HasEither(s, FileStatus.RenamedInIndex, FileStatus.RenamedInWorkdir))
        {
            return GitFileState.Renamed;
        }

        if (IsModified(s))
        {
            return GitFileState.Modified;
        }

        return null;
    }

    private static bool HasEither(FileStatus s, FileStatus a, FileStatus b) => s.HasFlag(a) || s.HasFlag(b);

    private static bool IsModified(FileStatus s) =>
        HasEither(s, FileStatus.ModifiedInIndex, FileStatus.ModifiedInWorkdir) ||
        HasEither(s, FileStatus.TypeChangeInIndex, FileStatus.TypeChangeInWorkdir);
}
