using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// Clones a git repository into <c>&lt;parentDirectory&gt;/&lt;folder-name&gt;</c>, optionally
/// narrowed to a subfolder of the checkout so the project view opens directly on a GitHub
/// Actions project. Non-interactive credential handling — see
/// <see cref="GitCredentialsSession"/>.
/// </summary>
public static class GitCloneService
{
    /// <summary>
    /// What <see cref="CloneAsync"/> produced. <see cref="CloneRoot"/> is the repository checkout as
    /// a whole. <see cref="ProjectRoot"/> is where the project view actually opens: the same folder unless
    /// the caller asked for a subfolder, which can be as deep as <c>.github/project/</c>. A missing subfolder
    /// falls back quietly to the repository root rather than failing the clone — <see cref="SubfolderMissing"/>
    /// tells the caller it happened.
    /// </summary>
    public readonly record struct CloneResult(string CloneRoot, string ProjectRoot, bool SubfolderMissing);

    private const long BytesPerMegabyte = 1024L * 1024L;
    private const int PercentScale = 100;

    private const string GitSuffix = ".git";

    /// <summary>
    /// Clones <paramref name="url"/> into a folder of the same name under
    /// <paramref name="parentDirectory"/>. <paramref name="subfolder"/>, when given, is where the
    /// project view opens inside that checkout — an BridaVan project is not always at the root (a GitHub
    /// Actions one lives at <c>.github/project</c>). The whole history and every branch are fetched.
    /// </summary>
    public static async Task<CloneResult> CloneAsync(string url, string parentDirectory, string? subfolder = null,
        Action<string>? progress = null, Func<bool>? cancelRequested = null)
    {
        // A link that points inside a repository is refused before anything touches the disk, and
        // the message names the repository URL to clone instead.
        if (GitUrl.TryStripWebPath(url, out var repositoryUrl))
        {
            throw new GitOperationException(
                $"That link points inside a repository, not at the repository itself. Clone {repositoryUrl} — git only ever clones a whole repository.");
        }

        // The folder name comes from the URL as given, so "host:owner/app.git" clones into "app".
        var folderName = DeriveFolderName(url);
        if (string.IsNullOrEmpty(folderName))
        {
            throw new GitOperationException("That doesn't look like a git URL.");
        }

        var target = Path.Combine(parentDirectory, folderName);
        // An existing folder is accepted only when it is empty. One that holds anything is
        // refused, so a clone never mixes into other files.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            throw new GitOperationException($"The folder '{target}' already exists and is not empty.");
        }
        // This is recorded after the emptiness check, so cleanup removes only a folder this clone
        // created. An empty folder that was already there is left in place.
        var existedBefore = Directory.Exists(target);

        try
        {
            // Repository.Clone blocks, so it runs on the thread pool.
            await Task.Run(() => Repository.Clone(url, target, BuildCloneOptions(progress, cancelRequested)));
            return ResolveProjectRoot(target, subfolder);
        }
        catch (UserCancelledException)
        {
            // The transfer callback returning false surfaces here.
            TryDeletePartialClone(target, existedBefore);
            throw new OperationCanceledException("Clone cancelled.");
        }
        catch (GitOperationException)
        {
            TryDeletePartialClone(target, existedBefore);
            throw;
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            TryDeletePartialClone(target, existedBefore);
            throw GitNetworkErrors.Wrap("Clone failed.", url, ex);
        }
    }

    /// <summary>
    /// The <see cref="CloneOptions"/> for a real clone: credentials from a <see
    /// cref="GitCredentialsSession"/>, a status line for each transfer and checkout step, and a
    /// return value that turns a Cancel click into <see cref="UserCancelledException"/> from inside libgit2.
    /// </summary>
    private static CloneOptions BuildCloneOptions(Action<string>? progress, Func<bool>? cancelRequested)
    {
        var options = new CloneOptions();
        options.FetchOptions.CredentialsProvider = new CredentialsHandler(new GitCredentialsSession().Provide);
        options.FetchOptions.OnTransferProgress = p =>
        {
            // This guard avoids dividing by zero before the object count is known. For example,
            // 450 of 1800 objects gives 25%, and 5,767,168 bytes shows as 5 MB because integer
            // division truncates.
            if (p.TotalObjects > 0)
            {
                progress?.Invoke(
                    $"Receiving objects… {p.ReceivedObjects * PercentScale / p.TotalObjects}% ({p.ReceivedBytes / BytesPerMegabyte} MB)");
            }
            // Returning false makes libgit2 stop the transfer. With no cancel callback the result
            // is null, which is "not true", so the clone continues.
            return cancelRequested?.Invoke() is not true;
        };
        options.OnCheckoutProgress = (_, completed, total) =>
        {
            // This guards against division by zero when there are no files to check out.
            if (total > 0)
            {
                progress?.Invoke($"Checking out files… {completed * PercentScale / total}%");
            }
        };
        return options;
    }

    /// <summary>
    /// Works out the project folder for a clone: the trimmed <paramref name="subfolder"/> joined onto
    /// <paramref name="cloneRoot"/>, then with its leading segments dropped one at a time, stopping at the
    /// first folder that actually exists. A subfolder that isn't there at all falls back to the repository
    /// root instead of failing the clone.
    /// </summary>
    internal static CloneResult ResolveProjectRoot(string cloneRoot, string? subfolder)
    {
        // Forward slashes whatever the input, and no leading, trailing, or empty segments: the whole
        // slice has to lie under the checkout, so an abusive value can never open a tree outside it.
        var relative = (subfolder ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        // An empty, whitespace-only or slash-only subfolder means the root, and it is not reported
        // as missing.
        if (relative.Length == 0)
        {
            return new CloneResult(cloneRoot, cloneRoot, SubfolderMissing: false);
        }

        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A rooted path or any ".." segment could leave the checkout, so it falls back to the root
        // and is flagged as missing.
        if (Path.IsPathRooted(relative) || segments.Contains(".."))
        {
            return new CloneResult(cloneRoot, cloneRoot, SubfolderMissing: true);
        }

        // For "a/b/c" this tries a/b/c, then b/c, then c, and stops at the first folder that
        // exists.
        for (var i = 0; i < segments.Length; i++)
        {
            var candidate = Path.Combine(cloneRoot, Path.Combine(segments[i..]));
            if (Directory.Exists(candidate))
            {
                return new CloneResult(cloneRoot, candidate, SubfolderMissing: false);
            }
        }

        return new CloneResult(cloneRoot, cloneRoot, SubfolderMissing: true);
    }

    /// <summary>
    /// Removes a checkout <see cref="CloneAsync"/> left half-fetched. libgit2 marks its pack and index
    /// files read-only, so a plain recursive delete fails part-way on Windows — those files are cleared
    /// first. Best-effort only: a partial folder is harmless and the next clone attempt says it exists.
    /// </summary>
    private static void TryDeletePartialClone(string target, bool existedBefore)
    {
        // A folder that existed before the clone was empty when checked, so it is kept rather than
        // removed along with its contents.
        if (existedBefore || !Directory.Exists(target))
        {
            return; // pre-existing (and verified empty) or already gone — leave it alone
        }

        try
        {
            // Read-only attributes are cleared first so that the recursive delete does not stop
            // part-way.
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(target, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leaving a partial checkout is harmless — do not mask the real clone error.
        }
    }

    /// <summary>
    /// Returns the last path segment of the URL without ".git", or an empty string when no usable
    /// folder name comes out of it.
    /// </summary>
    internal static string DeriveFolderName(string url)
    {
        var trimmed = url.TrimEnd('/');
        // The ':' split covers scp-style URLs. "user@host:app.git" yields "app" because there is
        // no '/'.
        var slash = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf(':'));
        var name = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        if (name.EndsWith(GitSuffix, StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^GitSuffix.Length];
        }

        // An empty string makes CloneAsync reject the URL.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : string.Empty;
    }
}
