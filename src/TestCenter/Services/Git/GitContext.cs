using LibGit2Sharp;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// Holds a project's git status, keeps it fresh by watching <c>.git/</c>, and runs the project's
/// git operations.
///
/// libgit2sharp repositories are opened once, read, and disposed per refresh: file handles stay
/// short-lived and never leak into the rest of the process.
/// </summary>
public sealed class GitContext : IDisposable
{
    /// <summary>
    /// A burst of writes under .git during a commit or merge becomes one refresh, 300 ms after the
    /// last event.
    /// </summary>
    private const int DebounceMs = 300;

    /// <summary>
    /// Files under <c>.git/</c> that change HEAD, the index, or the merge state.
    /// Everything else the watcher sees is noise to us and gets ignored.
    /// </summary>
    private static readonly string[] GitStateFiles =
        ["HEAD", "index", "MERGE_HEAD", "ORIG_HEAD", "packed-refs"];

    private readonly string _projectRoot;
    private readonly (string Name, string Email)? _fallbackIdentity;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private FileSystemWatcher? _gitWatcher;
    private Timer? _debounceTimer;
    private volatile bool _disposed;

    public GitSnapshot Snapshot { get; private set; } = GitSnapshot.Unloaded;

    public event Action? Changed;

    public GitContext(string projectRoot, (string Name, string Email)? fallbackIdentity)
    {
        _projectRoot = Path.GetFullPath(projectRoot);
        _fallbackIdentity = fallbackIdentity;
        // This is fire-and-forget. Read failures are swallowed inside RefreshAsync, and Changed
        // fires when the refresh finishes.
        _ = RefreshAsync();
    }

    public void ScheduleRefresh()
    {
        if (_disposed)
        {
            return;
        }
        // Each call replaces the pending timer, so only the last event in a burst triggers a
        // refresh.
        _debounceTimer?.Dispose();
        _debounceTimer = new Timer(async _ => await RefreshAsync(), null, DebounceMs, Timeout.Infinite);
    }
    public async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }
        await _gate.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                var gitDirPath = Repository.Discover(_projectRoot);
                if (gitDirPath is null)
                {
                    // A folder with no repository still ends up Loaded, so "no repository" can be
                    // told apart from "not read yet".
                    Snapshot = GitSnapshot.Unloaded with { Loaded = true };
                    return;
                }

                using var repo = new Repository(gitDirPath);
                Snapshot = GitSnapshotReader.Read(repo, _projectRoot);
                // The watcher targets the repository's own git directory, which can lie above the
                // project root. It is created only once.
                EnsureGitWatcher(repo.Info.Path);
            });
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            // Stale snapshot survives; the watcher will try again on the next change.
        }
        finally
        {
            _gate.Release();
        }

        // Changed fires even when the read failed, outside the gate, on whatever thread ran the
        // refresh.
        Changed?.Invoke();
    }

    public Task<GitChangeSet> ReadChangesAsync() =>
        MutateAsync("Couldn't read the changes.", repo => GitChangeReader.Read(repo, _projectRoot));

    public Task CommitAllAsync(string message) => MutateAsync("Couldn't commit.", repo =>
    {
        // Stage everything under the project root, or the whole working tree when the project is the
        // repository root, so sibling projects sharing this repository stay out of the commit.
        var prefix = GitSnapshotReader.ProjectPrefix(repo, _projectRoot);
        // For example, a prefix of "tests/web/" stages "tests/web". Paths outside it stay
        // unstaged.
        Commands.Stage(repo, prefix.Length > 0 ? prefix.TrimEnd('/') : "*");

        var identity = BuildSignature(repo);
        try
        {
            repo.Commit(message, identity, identity);
        }
        catch (EmptyCommitException)
        {
            throw new GitOperationException("Nothing to commit — the working tree is clean.");
        }
    });

    public Task<string> SyncAsync() =>
        MutateAsync("Sync failed.", repo => Sync(repo));

    /// <summary>
    /// Fetches, merges the upstream when the branch tracks one (or sets it up when it doesn't), then pushes.
    /// </summary>
    private string Sync(Repository repo)
    {
        RequireSyncableState(repo);
        var remote = RemoteFor(repo);
        FetchFrom(repo, remote);

        var head = repo.Head;
        // This is captured before Branches.Update gives the branch an upstream, so PushIfAhead can
        // still tell a first publish apart from a normal push.
        var hadUpstream = head.IsTracking;
        var parts = new List<string>();

        if (hadUpstream)
        {
            var conflicted = MergeTracked(repo, head, parts);
            if (conflicted is not null)
            {
                // With conflicts nothing is pushed. The merge state stays in place for the panel
                // to resolve, complete or abort.
                return conflicted;
            }
        }
        else
        {
            // Publishing a new branch: track the branch of the same name on the remote.
            repo.Branches.Update(head, b =>
            {
                b.Remote = remote.Name;
                // The upstream uses the local canonical name, so refs/heads/feature tracks the
                // remote's feature branch.
                b.UpstreamBranch = head.CanonicalName;
            });
        }

        PushIfAhead(repo, remote, hadUpstream, parts);
        return parts.Count == 0 ? "Already up to date." : "Synced: " + string.Join(", ", parts) + ".";
    }

    private static void RequireSyncableState(Repository repo)
    {
        if (repo.Index.Conflicts.Any())
        {
            throw new GitOperationException("Resolve the merge conflicts before syncing.");
        }
        // A sync is not a commit — a dirty tree fetched and merged can inject remote changes into
        // code the user has not reviewed, so refuse rather than stash and guess.
        if (GitSnapshotReader.HasUncommittedChanges(repo))
        {
            throw new GitOperationException("Commit your changes before syncing.");
        }
    }

    /// <summary>
    /// <c>origin</c> when it exists, else the first remote there is, else refuse.
    /// </summary>
    private static Remote RemoteFor(Repository repo) =>
        repo.Network.Remotes["origin"]
        ?? repo.Network.Remotes.FirstOrDefault()
        ?? throw new GitOperationException("No remote is configured for this repository.");

    private static void FetchFrom(Repository repo, Remote remote)
    {
        try
        {
            // The remote's default refspecs: every branch, full history.
            Commands.Fetch(repo, remote.Name, [], new FetchOptions
            {
                CredentialsProvider = new LibGit2Sharp.Handlers.CredentialsHandler(new GitCredentialsSession().Provide),
            }, null);
        }
        catch (LibGit2SharpException ex)
        {
            throw GitNetworkErrors.Wrap("Fetch failed.", remote.Url, ex);
        }
    }

    /// <summary>
    /// Fast-forwards (or, failing that, merges) the upstream's tip. Returns the conflict message when
    /// that merge did not finish clean, so Sync stops where it is.
    /// </summary>
    private string? MergeTracked(Repository repo, Branch head, List<string> parts)
    {
        // The count reflects the fetch just done. A null count is treated as nothing to pull.
        var behind = head.TrackingDetails.BehindBy ?? 0;
        if (behind is 0)
        {
            return null;
        }

        var result = repo.Merge(head.TrackedBranch, BuildSignature(repo), new MergeOptions());
        if (result.Status is MergeStatus.Conflicts)
        {
            return "Merge conflicts — resolve them in the panel, then complete the merge.";
        }

        parts.Add($"pulled {behind} commit{(behind is 1 ? "" : "s")}");
        return null;
    }

    private static void PushIfAhead(Repository repo, Remote remote, bool hadUpstream, List<string> parts)
    {
        // Head is read again because the merge above may have moved it. A branch without an
        // upstream is always pushed.
        var ahead = repo.Head.TrackingDetails.AheadBy ?? 0;
        if (hadUpstream && ahead is 0)
        {
            return;
        }

        try
        {
            repo.Network.Push(repo.Head, new PushOptions
            {
                CredentialsProvider = new LibGit2Sharp.Handlers.CredentialsHandler(new GitCredentialsSession().Provide),
            });
        }
        catch (NonFastForwardException ex)
        {
            throw new GitOperationException(
                "Push rejected — the remote has new commits. Sync again to pull them first.", ex);
        }
        catch (LibGit2SharpException ex)
        {
            throw GitNetworkErrors.Wrap("Push failed.", remote.Url, ex);
        }

        // For example, this produces "Synced: pulled 1 commit, pushed 3 commits."
        parts.Add(hadUpstream ? $"pushed {ahead} commit{(ahead is 1 ? "" : "s")}" : "published the branch");
    }

    public Task ResolveConflictAsync(string repoRelativePath, bool keepOurs) => MutateAsync(
        "Couldn't resolve the conflict.",
        repo =>
        {
            var conflict = repo.Index.Conflicts[repoRelativePath]
                           ?? throw new GitOperationException($"No conflict recorded for '{repoRelativePath}'.");
            // Ours or Theirs is null when that side deleted the file.
            var side = keepOurs ? conflict.Ours : conflict.Theirs;
            var workingPath = Path.Combine(repo.Info.WorkingDirectory,
                repoRelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A null side means that side deleted the file — resolving it as kept means deleting.
            if (side is null)
            {
                Commands.Remove(repo, repoRelativePath);
                return;
            }

            var blob = repo.Lookup<Blob>(side.Id);
            // The folder may be gone if a side deleted it.
            Directory.CreateDirectory(Path.GetDirectoryName(workingPath)!);
            using (var src = blob.GetContentStream())
            using (var dst = File.Create(workingPath))
            {
                src.CopyTo(dst);
            }
            Commands.Stage(repo, repoRelativePath);
        });

    /// <summary>
    /// The file is staged exactly as it sits in the working tree, so the user's own manual
    /// resolution becomes the resolved content.
    /// </summary>
    public Task MarkResolvedAsync(string repoRelativePath) =>
        MutateAsync("Couldn't mark the file as resolved.", repo => Commands.Stage(repo, repoRelativePath));

    public Task CompleteMergeAsync() => MutateAsync("Couldn't complete the merge.", repo =>
    {
        if (repo.Index.Conflicts.Any())
        {
            throw new GitOperationException("Resolve all conflicts before completing the merge.");
        }

        // The message git prepared for the merge, or a plain one.
        var gitDir = repo.Info.Path;
        var mergeMsgPath = Path.Combine(gitDir, "MERGE_MSG");
        var message = File.Exists(mergeMsgPath)
            ? File.ReadAllText(mergeMsgPath).Trim()
            : string.Empty;
        // A missing, empty or whitespace-only MERGE_MSG gives the plain message "Merge".
        if (message.Length == 0)
        {
            message = "Merge";
        }

        var identity = BuildSignature(repo);
        repo.Commit(message, identity, identity);
    });

    public Task AbortMergeAsync() => MutateAsync("Couldn't abort the merge.", repo =>
    {
        // Hard reset to HEAD, then remove the merge state files so the next merge starts clean.
        repo.Reset(ResetMode.Hard, repo.Head.Tip);
        foreach (var sentinel in new[] { "MERGE_HEAD", "MERGE_MSG", "MERGE_MODE" })
        {
            var path = Path.Combine(repo.Info.Path, sentinel);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    });

    /// <summary>
    /// <c>git init</c> at the project root, then a refresh of the snapshot.
    /// </summary>
    public async Task InitAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await Task.Run(() => Repository.Init(_projectRoot));
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            throw new GitOperationException($"Couldn't initialize the repository. {ex.Message}", ex);
        }
        finally
        {
            _gate.Release();
        }
        // This runs only after the gate is released, because RefreshAsync takes the same gate and
        // SemaphoreSlim is not reentrant.
        await RefreshAsync();
    }

    private Task MutateAsync(string context, Action<Repository> op) =>
        MutateAsync<object?>(context, repo =>
        {
            op(repo);
            return null;
        });

    private async Task<T> MutateAsync<T>(string context, Func<Repository, T> op)
    {
        if (_disposed)
        {
            throw new GitOperationException("The project is closed.");
        }

        T result;
        // The snapshot refresh after the op must see the op's results — everything
        // happens under the gate, fresh repository handle per call.
        await _gate.WaitAsync();
        try
        {
            result = await Task.Run(() =>
            {
                // The repository is discovered again on every call, so a repository initialised or
                // removed since the last call is picked up.
                using var repo = new Repository(Repository.Discover(_projectRoot)
                                                ?? throw new GitOperationException("Not a git repository."));
                try
                {
                    return op(repo);
                }
                catch (GitOperationException)
                {
                    // The operation's own message passes through without the context prefix.
                    throw;
                }
                catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
                {
                    throw new GitOperationException($"{context} {ex.Message}", ex);
                }
                finally
                {
                    // The snapshot is re-read even when the operation failed, so partial effects
                    // such as a conflicted merge become visible.
                    Snapshot = GitSnapshotReader.Read(repo, _projectRoot);
                }
            });
        }
        finally
        {
            _gate.Release();
        }

        // This is reached only on success, because a failure propagates out of the await first.
        Changed?.Invoke();
        return result;
    }

    private Signature BuildSignature(Repository repo)
    {
        // libgit2 reads user.name/user.email from the repository config, then the global one —
        // exactly the layering the system git binary uses.
        Signature? signature = null;
        try
        {
            signature = repo.Config.BuildSignature(DateTimeOffset.Now);
        }
        catch (LibGit2SharpException)
        {
            // Present but unparseable — fall through to the account identity or the error below.
        }

        // A null result here means the config gave no identity.
        if (signature is not null)
        {
            return signature;
        }

        // The signed-in identity is used only when git config supplies none.
        if (_fallbackIdentity is (var name, var email))
        {
            return new Signature(name, email, DateTimeOffset.Now);
        }

        throw new GitOperationException(
            "No git identity available. Sign in, or set user.name and user.email in your git config.");
    }

    private void EnsureGitWatcher(string gitDirPath)
    {
        // The watcher is set up once per context and never rebuilt.
        if (_gitWatcher is not null || _disposed)
        {
            return;
        }

        if (!Directory.Exists(gitDirPath))
        {
            return;
        }

        _gitWatcher = new FileSystemWatcher(gitDirPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _gitWatcher.Created += OnGitDirEvent;
        _gitWatcher.Changed += OnGitDirEvent;
        _gitWatcher.Deleted += OnGitDirEvent;
        _gitWatcher.Renamed += OnGitDirEvent;
        _gitWatcher.EnableRaisingEvents = true;
    }

    private void OnGitDirEvent(object _, FileSystemEventArgs e)
    {
        if (IsInterestingGitFile(e.Name))
        {
            ScheduleRefresh();
        }
    }

    /// <summary>
    /// True for the handful of files under <c>.git/</c> we care about — HEAD, index,
    /// merge sentinels, ref files. Other names (COMMIT_EDITMSG, logs, objects) are noise
    /// the snapshot doesn't read and shouldn't trigger a refresh.
    /// </summary>
    private static bool IsInterestingGitFile(string? relativeName)
    {
        if (string.IsNullOrEmpty(relativeName))
        {
            return false;
        }

        var normalized = relativeName.Replace('\\', '/');
        // Only exact names match, so lock files such as "index.lock" do not trigger a refresh.
        if (Array.IndexOf(GitStateFiles, normalized) >= 0)
        {
            return true;
        }
        // Loose refs live under <c>refs/</c>.
        return normalized.StartsWith("refs/", StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // The flag is set first so any refresh or timer that starts afterwards returns at once. A
        // refresh already running still completes.
        _disposed = true;
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        if (_gitWatcher is not null)
        {
            _gitWatcher.EnableRaisingEvents = false;
            _gitWatcher.Dispose();
            _gitWatcher = null;
        }
    }
}
