using System.ComponentModel;
using System.Diagnostics;
using BridaVan.Operations.Run.Engine;
using LibGit2Sharp;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
///     Credentials for HTTPS remotes, for one clone/fetch/pull/push call.
///     <para>
///         The first request reuses the answer remembered for the host, or one read from the
///         stored git credentials. The next request asks <c>git credential fill</c>. If that
///         answer is rejected as well, it is forgotten and libgit2 is stopped from retrying,
///         so a stored wrong answer is never replayed.
///     </para>
/// </summary>
internal sealed class GitCredentialsSession
{
    /// <summary>Answers by host, shared by every session.</summary>
    private static readonly Dictionary<string, (string Username, string Password)> HostCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object CacheLock = new();

    /// <summary>
    /// Counts calls to Provide on this instance only. A new session per operation starts the count
    /// again at zero.
    /// </summary>
    private int attempts;
    /// <summary>
    /// With 2, the first call may reuse a remembered or stored answer and the second asks git
    /// credential fill. A third call clears the host entry and throws.
    /// </summary>
    private const int MaxCredentialAttempts = 2;

    public Credentials Provide(string url, string? usernameFromUrl, SupportedCredentialTypes types)
    {
        if (!types.HasFlag(SupportedCredentialTypes.UsernamePassword))
        {
            if (types.HasFlag(SupportedCredentialTypes.Default))
            {
                // NTLM/Negotiate: no username, no input.
                return new DefaultCredentials();
            }

            throw new GitOperationException($"The remote requested an unsupported authentication type ({types}).");
        }

        var uri = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u : null;
        // When the URL does not parse, the whole URL string becomes the cache key and the host
        // named in errors.
        var host = uri?.Host ?? url;

        if (++attempts > MaxCredentialAttempts)
        {
            // Whatever we offered was rejected (most often a stale credential cached by git
            // itself). Forget it and stop, so the stored wrong answer is never replayed.
            lock (CacheLock)
            {
                HostCache.Remove(host);
            }

            throw new GitOperationException(
                $"Authentication failed for {host}. Check your stored git credentials.");
        }

        // Only the first request may reuse an earlier answer. A second request means that answer
        // was just rejected, so it goes straight to the helper.
        if (attempts == 1)
        {
            var cached = FirstAttemptCredentials(uri, host);
            if (cached is not null)
            {
                return cached;
            }
        }

        var answer = QueryGitCredentialHelper(url)
            ?? throw new GitOperationException(
                $"No credentials available for {host}. Sign in once with git on this machine (Git Credential Manager), or switch the remote to SSH.");

        lock (CacheLock)
        {
            HostCache[host] = answer; // Last answer wins.
        }

        return ToCredentials(answer);
    }

    /// <summary>
    ///     The answer remembered for <paramref name="host" />, or else the one read from the
    ///     stored git credentials, which is then remembered. Null when neither has one.
    /// </summary>
    private static UsernamePasswordCredentials? FirstAttemptCredentials(
        System.Uri? uri,
        string host)
    {
        lock (CacheLock)
        {
            if (HostCache.TryGetValue(host, out var hosted))
            {
                return ToCredentials(hosted);
            }
        }

        // The scheme falls back to https when the URL did not parse.
        var discovered = WindowsGitCredentialStore.TryRead(uri?.Scheme ?? "https", host);
        if (discovered is not { } answer)
        {
            return null;
        }

        lock (CacheLock)
        {
            HostCache[host] = answer;
        }

        return ToCredentials(answer);
    }

    private static UsernamePasswordCredentials ToCredentials((string Username, string Password) c) =>
        new() { Username = c.Username, Password = c.Password };

    private static (string Username, string Password)? QueryGitCredentialHelper(string url)
    {
        // A line break would let the URL add further attributes to the helper's input.
        if (url.IndexOfAny(new[] { '\n', '\r', '\0' }) >= 0)
        {
            return null;
        }

        var psi = new ProcessStartInfo(ExecutablePath.Resolve("git"), "credential fill")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Stops git from prompting on a terminal the app cannot show. Without this, the helper
        // could block waiting for input.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            // The blank line ends the request. Closing stdin lets the helper see the end of input
            // and write its answer.
            process.StandardInput.Write("url=" + url + "\n\n");
            process.StandardInput.Close();

            // Reading stdout to the end before WaitForExit keeps a full output pipe from stalling
            // the process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            string? username = null, password = null;
            foreach (var raw in output.Split('\n'))
            {
                var sep = raw.IndexOf('=');
                // Skips lines with no '=' or a leading '='. Only the first '=' splits the line, so
                // a password may itself contain '='.
                if (sep <= 0)
                {
                    continue;
                }

                var key = raw[..sep];
                // Drops a CR left over from CRLF line endings.
                var value = raw[(sep + 1)..].TrimEnd('\r');

                if (key == "username")
                {
                    username = value;
                }
                else if (key == "password")
                {
                    password = value;
                }
            }

            // Both fields must be present. If either is missing there is no answer, and the caller
            // reports no credentials.
            return username is not null && password is not null ? (username, password) : null;
        }
        catch (Exception ex) when (ex is Win32Exception or System.IO.IOException or InvalidOperationException)
        {
            // A failure to start git or to use its pipes also counts as no answer.
            return null;
        }
    }
}
