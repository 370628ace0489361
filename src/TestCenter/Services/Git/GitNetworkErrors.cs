using System.Text.RegularExpressions;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
///     Turns libgit2's terse network errors into something a teammate can act on. Two cases
///     warrant their own message:
///     <para>SSH</para>
///     <para>
///         libgit2 hands host-key verification, a key passphrase and the first-connection "are
///         you sure you want to continue?" prompt to a callback that can only refuse — so an
///         SSH remote that would quietly start a git process has no way to answer, and fails
///         with "SSH could not authenticate or negotiate". The teammate's fix is one ssh line,
///         not "check your URL".
///     </para>
///     <para>HTTP status codes</para>
///     <para>
///         A 404 or a 401/403 reported by the remote gets an explanation of what to check.
///     </para>
/// </summary>
internal static class GitNetworkErrors
{
    public static GitOperationException Wrap(string context, string remoteUrl, Exception ex)
    {
        // SSH is checked before status codes, so an SSH remote always gets the terminal advice,
        // whatever the message says.
        if (IsSshUrl(remoteUrl))
        {
            // `ssh` prints its own host-key prompt and loads the user's agent and `~/.ssh/config`
            // outright — exactly what the app cannot give a child process — so running it once
            // is what turns it into a remote that works for the network calls after it.
            var host = SshHost(remoteUrl);
            return new GitOperationException(
                $"{context} {ex.Message}. This remote uses SSH, and the app can't answer SSH's interactive " +
                $"prompts. Open a terminal and run:  ssh git@{host}  — if asked, type 'yes' to trust the " +
                "host (and make sure your key/agent works there). Then try again here.", ex);
        }

        // Only 404, 401 and 403 replace libgit2's text. Every other error keeps ex.Message after
        // the context.
        if (HttpStatusHint(ex.Message, remoteUrl) is { } statusHint)
        {
            return new GitOperationException(context + " " + statusHint, ex);
        }

        return new GitOperationException(context + " " + ex.Message, ex);
    }

    /// <summary>
    ///     A hint for the HTTP status code named in the error message: 404 means there is no
    ///     repository at that address, 401/403 that the credential is not accepted for it. Any
    ///     other code, or no code at all, gets no hint.
    /// </summary>
    private static string? HttpStatusHint(string message, string remoteUrl)
    {
        // Accepts "status code: 404" and "status code 404", case-sensitively. The 2-second timeout
        // bounds matching on a long message.
        var match = Regex.Match(message, @"status code:?\s*(\d{3})", RegexOptions.None, TimeSpan.FromSeconds(2));

        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value switch
        {
            "404" => "No git repository at " + remoteUrl +
                     ". Check the address — a repository URL ends in the repository name " +
                     "(…/owner/repo or …/owner/repo.git). If the repository is private, make " +
                     "sure the account you signed git in with has access to it.",
            "401" or "403" => "Not allowed to read " + remoteUrl +
                              ". Sign in once with git on this machine (Git Credential Manager), " +
                              "or use an account with access to the repository.",
            _ => null
        };
    }

    /// <summary>git@host:owner/repo, and ssh:// in either spelling.</summary>
    public static bool IsSshUrl(string url)
    {
        // An https URL carries a scheme, a user shorthand without one:
        return url.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)
               || url.Contains('@') && url.Contains(':') && !url.Contains("://");
    }

    private static string SshHost(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            return uri.Host;
        }

        // The scp-like form git@host:owner/repo gives "host": the text after '@', up to the first
        // ':'. With no colon, the rest is returned whole.
        var at = url.IndexOf('@');
        var rest = at >= 0 ? url[(at + 1)..] : url;
        var colon = rest.IndexOf(':');
        return colon > 0 ? rest[..colon] : rest;
    }
}
