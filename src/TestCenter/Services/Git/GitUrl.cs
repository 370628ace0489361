using System.Text.RegularExpressions;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// Checks and rewrites repository addresses by their text alone; nothing here touches the network
/// or runs Git.
/// </summary>
public static class GitUrl
{
    // A clone address is either a URI (a scheme, then what it names) or the scp-like
    // shorthand `[user@]host:path` git itself accepts. Neither checks the address
    // resolves; availability is reported by an actual Git command.
    // ReSharper disable once StringLiteralTypo
    private const string ExampleAddresses =
        "for example https://github.com/owner/repo.git or git@github.com:owner/repo.git";

    private const string NotAnAddress =
        "This isn't a repository address. Copy the address from the repository's Clone button, " +
        "for example https://github.com/owner/repo.git or git@github.com:owner/repo.git.";

    /// <summary>
    /// What is wrong with a repository's address, or null when the address is well-formed.
    /// Shape only: whether anything is there is left to an actual clone.
    /// </summary>
    public static string? CloneUrlProblem(string url)
    {
        // Surrounding whitespace from a paste is ignored; a blank or all-whitespace address gets
        // its own message.
        string text = url.Trim();
        if (text.Length == 0)
        {
            return "Enter the repository's address.";
        }

        // Local paths are tested first, so a drive-letter path like C:\repo never reaches the URI
        // or scp-like checks.
        if (LocalPath.IsMatch(text))
        {
            return null;
        }

        // Only text with "://" is judged as a URI; otherwise `host:path` would parse as a URI
        // whose scheme is the host.
        if (text.Contains("://", StringComparison.Ordinal))
        {
            return UriProblem(text);
        }

        if (ScpLike.IsMatch(text))
        {
            return null;
        }

        // `host/owner/repo` without a protocol would be saved, then fail obscurely at
        // the first clone. Name the fix; anything else is simply not an address.
        // ReSharper disable once StringLiteralTypo
        return LooksLikeHostAndPath(text)
            ? $"This address has no protocol. Did you mean https://{text}?"
            : NotAnAddress;
    }

    private static string? UriProblem(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return NotAnAddress;
        }

        // The scheme is checked before the host, so an unsupported scheme is named rather than
        // reported as a missing server.
        if (!CloneSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
        {
            return $"Git can't clone from \"{uri.Scheme}://\" addresses. " +
                   "Use an https://, ssh:// or git@ address, or a local folder.";
        }

        // A file URI needs no host, so the host and path rule below does not apply to it.
        if (uri.IsFile)
        {
            return null;
        }

        // A clone address other than a local folder names both a host and a path.
        // A scheme alone (https://, git://) names neither.
        if (uri.Host.Length > 0 && uri.AbsolutePath.Trim('/').Length > 0)
        {
            return null;
        }

        return uri.Host.Length == 0
            ? "This address names no server. Copy the address from the repository's Clone button, " +
              ExampleAddresses + "."
            : $"This address names the server {uri.Host} but no repository. Add the repository's path, " +
              $"for example https://{uri.Host}/owner/repo.git.";
    }

    /// <summary>whether the text reads as a host and a repository path, without a protocol</summary>
    private static bool LooksLikeHostAndPath(string text)
    {
        if (text.Any(char.IsWhiteSpace) || text.Contains(':') || text.Contains('@'))
        {
            return false;
        }

        int slash = text.IndexOf('/');
        // Needs a dotted host before the first slash and something after it:
        // "github.com/owner/repo" qualifies, "owner/repo" and "github.com/" do not.
        return slash > 0 && slash < text.Length - 1 && text[..slash].Contains('.');
    }

    // Web folder paths that are never part of a repository address: views and
    // source browsing, pull and merge requests, issues, releases, branches,
    // comparisons, downloads and settings.
    private static readonly string[] WebSegments =
    [
        "-", "tree", "blob", "raw", "blame", "commit", "commits", "src",
        "pull", "pulls", "pull-requests", "merge_requests", "issues", "releases", "tags",
        "actions", "wiki", "branch", "branches", "compare", "discussions",
        "downloads", "activity", "find", "settings",
    ];

    /// <summary>
    /// Strips a web page away from a repository's address, as copied from a code host's
    /// browser interface, where the page's address only reaches the repository.
    /// </summary>
    public static bool TryStripWebPath(string url, out string repositoryUrl)
        => TryParseWebLink(url, out repositoryUrl, out _);

    /// <summary>
    /// Strips a web page away from a repository's address and reads the folder that page
    /// was showing inside it. Azure DevOps' web pages carry that folder in `?path=`,
    /// with either separator and percent-encoded. GitHub, GitLab and Bitbucket carry
    /// it in the address itself, which is why one function reads it for all of them.
    /// </summary>
    public static bool TryParseWebLink(string url, out string repositoryUrl, out string subfolder)
    {
        repositoryUrl = string.Empty;
        subfolder = string.Empty;
        string text = url.Trim();
        // Only http and https links come from a host's web pages; ssh and scp-like addresses are
        // never rewritten.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // A repository page's own folders start two segments down (/owner/repo); below
        // that, the first of these folder names is the link leaving the repository.
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two segments cannot hold both an owner and a repository.
        if (segments.Length < 2)
        {
            return false;
        }

        // With no web folder found the cut stays at the end, keeping every segment.
        int cut = segments.Length;
        // ReSharper disable once ForCanBeConvertedToForeach
        for (int i = 2; i < segments.Length; i++)
        {
            if (WebSegments.Contains(segments[i], StringComparer.OrdinalIgnoreCase))
            {
                cut = i;
                break;
            }
        }

        // The port, when one is in the address, as on a self-hosted server.
        string authority = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        // Query, fragment and trailing slash are dropped, so a bare repository link with only
        // "?tab=readme" still counts as stripped.
        repositoryUrl = $"{uri.Scheme}://{authority}/{string.Join('/', segments[..cut])}";
        // Ordinal comparison: a link that differs only in letter case from its rebuilt form counts
        // as changed.
        if (string.Equals(repositoryUrl, text.TrimEnd('/'), StringComparison.Ordinal))
        {
            // Stripping changed nothing, so there is no web link here.
            repositoryUrl = string.Empty;
            return false;
        }

        // Path segments win; the `?path=` query is read only when the address itself names no
        // folder.
        subfolder = ReadSubfolder(segments, cut) ?? ReadAzureDevOpsPath(uri);
        return true;
    }

    /// <summary>
    /// The folder a link was taken in, out of the segments the cut did not keep.
    /// A browsing word (`tree`, `blob`, `raw`, `blame`, `src`), after GitLab's optional
    /// `-`, is followed by an optional ref kind, then the ref, then the folder. A file
    /// page (`blob`, `raw`, `blame`) also ends in the file itself, which is dropped.
    /// </summary>
    private static string? ReadSubfolder(string[] segments, int cut)
    {
        // The cut reaching the end means nothing followed the repository.
        if (cut >= segments.Length)
        {
            return null;
        }

        // GitLab puts `-` before the browsing word; a `-` as the last segment names nothing.
        if (segments[cut] == "-")
        {
            if (cut + 1 >= segments.Length)
            {
                return null;
            }

            cut++;
        }

        // Past the repository, only a browsing word introduces a folder; issues,
        // releases, merge requests and the like name none.
        if (!BrowseSegments.Contains(segments[cut], StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        int index = cut + 1;
        // Some hosts name the ref's kind before the ref itself (`src/branch/<ref>`);
        // skip the kind, then the ref.
        if (index < segments.Length && RefKinds.Contains(segments[index], StringComparer.OrdinalIgnoreCase))
        {
            index++;
        }

        index++;
        // Math.Min keeps the slice valid when the ref kind or ref is the last segment, as in
        // ".../tree/main".
        string[] rest = segments[Math.Min(index, segments.Length)..];
        // A single-file view names the file too; only a folder page ends at its folder.
        if (rest.Length > 0 && FileSegments.Contains(segments[cut], StringComparer.OrdinalIgnoreCase))
        {
            // Example: blob/main/docs/a.md leaves docs/a.md, and the file is dropped, giving
            // "docs".
            rest = rest[..^1];
        }

        // Segments are joined before unescaping, so an encoded "%2F" inside a name becomes a
        // separator.
        return rest.Length == 0 ? null : Uri.UnescapeDataString(string.Join('/', rest));
    }

    /// <summary>
    /// Azure DevOps' `?path=` folder — `path=MyClonedFolder`, or `path=/MyClonedFolder`
    /// carrying an encoded root, in either separator. A lone `path=/` is the root,
    /// which names nothing inside the repository.
    /// </summary>
    private static string ReadAzureDevOpsPath(Uri uri)
    {
        // The first `path` pair wins; a later duplicate is ignored.
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals("path", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "path=%2FMyFolder" and "path=\MyFolder" both give "MyFolder"; "path=/"
                // gives an empty string.
                return Uri.UnescapeDataString(parts[1]).Replace('\\', '/').Trim('/');
            }
        }

        return string.Empty;
    }

    // The words that carry each kind of folder.
    // ReSharper disable once StringLiteralTypo
    private static readonly string[] BrowseSegments = ["tree", "blob", "raw", "blame", "src"];
    private static readonly string[] FileSegments = ["blob", "raw", "blame"];

    // The ref kinds a browsing word may name before the ref itself.
    // ReSharper disable once StringLiteralTypo
    private static readonly string[] RefKinds = ["branch", "tag", "commit", "commits"];
    private static readonly string[] CloneSchemes = ["https", "http", "ssh", "git", "file"];

    // `[user@]host:path` — scheme-less and not a URI, but exactly what
    // `git@github.com:owner/repo.git` is.
    private static readonly Regex ScpLike = new(
        @"^(?:[^@\s/]+@)?[^@\s/:]{2,}:\S.*$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    // POSIX, UNC and drive-letter paths; the drive letter keeps `C:` clear of the
    // scheme-less branch, which refuses the colon it needs to match the shorthand.
    private static readonly Regex LocalPath = new(
        @"^(?:/|\\\\|[A-Za-z]:[\\/])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
}
