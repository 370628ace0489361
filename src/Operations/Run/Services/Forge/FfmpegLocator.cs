using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>Where TestForge finds ffmpeg.</summary>
internal static class FfmpegLocator
{
    /// <summary>
    /// When set, this folder is checked before PATH and the well-known folders, but a broken binary
    /// there does not stop a working one elsewhere from being used.
    /// </summary>
    public const string FfmpegDirEnvVar = "BRIDAVAN_FFMPEG_DIR";

    /// <summary>
    /// Bounds the login-shell probe, since a profile that waits for input or hangs would otherwise
    /// stall every lookup.
    /// </summary>
    private const int LoginShellProbeTimeoutMs = 5_000;

    /// <summary>
    /// Caches only a pair that passed verification; it is cleared whenever a full lookup finds
    /// nothing working, including a broken-only result.
    /// </summary>
    private static FfmpegBinaries? s_found;

    public static async Task<FfmpegBinaries?> FindAsync(CancellationToken cancellationToken = default)
    {
        // The cache is trusted only while its ffmpeg file still exists, so an uninstall between
        // calls triggers a fresh search.
        var found = Volatile.Read(ref s_found);
        if (found is not null && File.Exists(found.Ffmpeg))
            return found;

        return (await LocateAsync(cancellationToken).ConfigureAwait(false)).Binaries;
    }

    public static async Task<FfmpegLocation> LocateAsync(CancellationToken cancellationToken = default)
    {
        // Candidates are lazy, so the login shell is only asked once every earlier folder has been
        // tried and none verified.
        var location = await LocateAsync(AllCandidateDirectories(), File.Exists, binaries => VerifyAsync(binaries, cancellationToken))
            .ConfigureAwait(false);
        // A broken result is returned to the caller but never cached, so the next call searches
        // again instead of reusing it.
        Volatile.Write(ref s_found, location is { Binaries: { } working, Problem: null } ? working : null);
        return location;
    }

    // Every folder that happens to hold a file called `ffmpeg` is examined, in priority order.
    // Stopping at the first typo'd BRIDAVAN_FFMPEG_DIR, or at a folder that merely contains the file
    // that wins on `PATH`, would report a usable ffmpeg as broken while Forge ran another.
    internal static async Task<FfmpegLocation> LocateAsync(
        IEnumerable<string> candidateDirectories,
        Func<string, bool> fileExists,
        Func<FfmpegBinaries, Task<string?>> verify
    )
    {
        var (ffmpeg, ffprobe) = ExecutableNames();
        FfmpegLocation? firstBroken = null;

        foreach (var directory in FoldersHoldingBoth(candidateDirectories, fileExists))
        {
            var binaries = new FfmpegBinaries(Path.Combine(directory, ffmpeg), Path.Combine(directory, ffprobe));
            var problem = await verify(binaries).ConfigureAwait(false);
            if (problem is null)
                return new FfmpegLocation(binaries, null);

            // Keeps the highest-priority failure to report when nothing works, rather than the
            // last one tried.
            firstBroken ??= new FfmpegLocation(binaries, problem);
        }

        // None means no folder held both binaries; a non-null Problem means at least one pair
        // existed but none ran.
        return firstBroken ?? FfmpegLocation.None;
    }

    /// <summary>
    /// Picks by file presence alone, without running anything.
    /// </summary>
    internal static string? SelectBinaryFolder(IEnumerable<string> candidateDirectories, Func<string, bool> fileExists) =>
        FoldersHoldingBoth(candidateDirectories, fileExists).FirstOrDefault();

    private static IEnumerable<string> FoldersHoldingBoth(IEnumerable<string> candidateDirectories, Func<string, bool> fileExists)
    {
        var (ffmpeg, ffprobe) = ExecutableNames();
        // Ordinal comparison, so folders differing only in case count as distinct even where the
        // file system would not.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var directory in candidateDirectories)
        {
            // A trailing separator is ignored when deduplicating, so "/usr/bin/" and "/usr/bin"
            // are examined only once.
            if (string.IsNullOrWhiteSpace(directory) || !seen.Add(Path.TrimEndingDirectorySeparator(directory)))
                continue;
            // A folder with ffmpeg but no ffprobe is skipped, because both are needed from the
            // same place.
            if (fileExists(Path.Combine(directory, ffmpeg)) && fileExists(Path.Combine(directory, ffprobe)))
                yield return directory;
        }
    }

    /// <summary>
    /// Asking the shell is the fallback rather than the first stop.
    /// </summary>
    private static IEnumerable<string> AllCandidateDirectories()
    {
        foreach (var directory in CandidateDirectories())
            yield return directory;

        var shellDirectory = ResolveViaLoginShell();
        if (shellDirectory is not null)
            yield return shellDirectory;
    }

    private static IEnumerable<string> CandidateDirectories()
    {
        var explicitDir = Environment.GetEnvironmentVariable(FfmpegDirEnvVar);
        if (!string.IsNullOrWhiteSpace(explicitDir))
            yield return explicitDir;

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Empty PATH entries are dropped, so a stray "::" never turns into a lookup in the current
        // directory.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return dir;

        foreach (var dir in WellKnownDirectories())
            yield return dir;
    }

    private static IEnumerable<string> WellKnownDirectories()
    {
        if (OperatingSystem.IsMacOS())
            return ["/opt/homebrew/bin", "/usr/local/bin", "/opt/local/bin", "/usr/bin"];
        if (OperatingSystem.IsLinux())
            return ["/usr/bin", "/usr/local/bin", "/snap/bin", "/opt/homebrew/bin"];
        if (OperatingSystem.IsWindows())
        {
            var dirs = new List<string>();
            // Each entry is added only when its root variable is set; a missing variable yields no
            // entry rather than a relative path.
            AddDirectory(dirs, Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Microsoft", "WinGet", "Links");
            AddDirectory(dirs, Environment.GetEnvironmentVariable("ProgramData"), "chocolatey", "bin");
            AddDirectory(dirs, Environment.GetEnvironmentVariable("USERPROFILE"), "scoop", "shims");
            AddDirectory(dirs, Environment.GetEnvironmentVariable("ProgramFiles"), "ffmpeg", "bin");
            return dirs;
        }
        return Array.Empty<string>();
    }

    internal static void AddDirectory(List<string> dirs, string? root, params string[] parts)
    {
        if (!string.IsNullOrEmpty(root))
            dirs.Add(Path.Combine([root, .. parts]));
    }

    private static string? ResolveViaLoginShell()
    {
        if (OperatingSystem.IsWindows())
            return null;

        try
        {
            var path = AskLoginShellForFfmpeg();
            if (path is null)
                return null;
            var directory = Path.GetDirectoryName(path);
            var (_, ffprobe) = ExecutableNames();
            // The shell's answer counts only when ffprobe sits beside ffmpeg, matching the rule
            // applied to the other folders.
            return directory is not null && File.Exists(Path.Combine(directory, ffprobe)) ? directory : null;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? AskLoginShellForFfmpeg()
    {
        var shell = Environment.GetEnvironmentVariable("SHELL");
        // Falls back to /bin/sh when SHELL is unset or points at a missing file.
        if (string.IsNullOrWhiteSpace(shell) || !File.Exists(shell))
            shell = "/bin/sh";

        // `-l`: ffmpeg installed through a package manager usually only makes it onto PATH in
        // the user's login profile, which a service or a terminal-launched app never sourced.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = shell,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-lc", "command -v ffmpeg" },
        });

        if (process is null)
            return null;

        var stdout = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is { } data)
                stdout.AppendLine(data);
        };
        process.ErrorDataReceived += (_, _) =>
        {
            // stderr is drained, for a waiting shell's sake, but what someone's profile prints
            // there is not Forge's to parse.
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // On timeout the shell is killed and treated as having no answer, so the search goes on
        // without it.
        if (!process.WaitForExit(LoginShellProbeTimeoutMs))
        {
            KillQuietly(process);
            return null;
        }
        // The parameterless wait lets the asynchronous output handlers finish, so stdout is
        // complete before it is read.
        process.WaitForExit();

        // Only the first non-empty line is used and it must name an existing file; anything else a
        // profile prints is ignored.
        return stdout.ToString()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() is { Length: > 0 } line && File.Exists(line)
            ? line
            : null;
    }

    /// <summary>Version probes are instant; anything slower is a binary that will not come back.</summary>
    private static readonly TimeSpan DefaultVersionProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Running the binary is the only test that means anything: a resolved path proves nothing
    /// about whether ffmpeg executes, and a mis-slotted dependency fails here rather than
    /// mid-render.
    /// </summary>
    public static Task<string?> VerifyAsync(FfmpegBinaries binaries, CancellationToken cancellationToken = default) =>
        VerifyAsync(binaries, DefaultVersionProbeTimeout, cancellationToken);

    /// <summary>
    /// The ffmpeg problem wins; ffprobe is run only once ffmpeg has passed.
    /// </summary>
    internal static async Task<string?> VerifyAsync(FfmpegBinaries binaries, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        await VerifyBinaryAsync(binaries.Ffmpeg, timeout, cancellationToken).ConfigureAwait(false)
        ?? await VerifyBinaryAsync(binaries.Ffprobe, timeout, cancellationToken).ConfigureAwait(false);

    private static async Task<string?> VerifyBinaryAsync(string binary, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(binary);
        var start = new ProcessStartInfo
        {
            FileName = binary,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("-version");
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            // Both ways a binary can exist and still not run: denied execute permission, or located
            // but not built for this machine's architecture.
            return $"{name} at {binary} could not be started: {ex.Message}";
        }

        if (process is null)
            return $"{name} at {binary} could not be started.";

        using (process)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // A version print finishes in milliseconds; one still running at the deadline is
            // broken rather than slow, and would otherwise hold the location probe for as long.
            deadline.CancelAfter(timeout);

            // Drained while waiting: an unread pipe buffer blocks the child and is mistaken for
            // an answer that never comes.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(deadline.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(deadline.Token);

            string stdout;
            string stderr;
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
                stdout = await stdoutTask.ConfigureAwait(false);
                stderr = await stderrTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the deadline is handled here; a cancelled caller's cancellation propagates.
                KillQuietly(process);
                return $"{name} at {binary} did not answer within {timeout.TotalSeconds:0} seconds.";
            }

            // Exit code 0 is the sole sign of success; no output is parsed.
            if (process.ExitCode == 0)
                return null;

            // Prefers stderr, where a failing binary usually explains itself, and falls back to
            // stdout.
            var output = stderr.Trim() is { Length: > 0 } ? stderr.Trim() : stdout.Trim();
            return $"{name} at {binary} exited with code {process.ExitCode}"
                + (output.Length == 0 ? "." : $": {output}");
        }
    }

    private static void KillQuietly(Process process)
    {
        try
        {
            // The whole tree is killed so a wrapper script's children do not outlive the probe.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or AggregateException)
        {
        }
    }

    internal static (string Ffmpeg, string Ffprobe) ExecutableNames() =>
        OperatingSystem.IsWindows() ? ("ffmpeg.exe", "ffprobe.exe") : ("ffmpeg", "ffprobe");
}

public sealed record FfmpegBinaries(string Ffmpeg, string Ffprobe);

public sealed record FfmpegLocation(FfmpegBinaries? Binaries, string? Problem)
{
    public static FfmpegLocation None { get; } = new(null, null);
}
