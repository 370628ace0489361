namespace BridaVan.AppData.Storage;

using System.Text.Json;
using System.Text.Json.Nodes;

using BridaVan.Persistence;
using BridaVan.Shared.IO;

using FileLock = BridaVan.Persistence.FileLock;

/// <summary>
/// Brings the data an earlier version left in an <c>BridaVanDesktop</c> folder over to
/// the <c>BridaVan</c> folder beside it, under <c>%APPDATA%</c> and <c>%LOCALAPPDATA%</c>,
/// and re-points the settings in the moved folder that still name the old one.
/// While another process holds the old folder's lock, it stays where it is and is
/// moved again at a later start.
/// </summary>
public static class UserFolderMigration
{
    /// <summary>
    /// Kept in a static so the held locks live until the process ends; a second Run() replaces this
    /// without disposing the first.
    /// </summary>
    private static UserFolderMove? _process;

    private static readonly JsonSerializerOptions Written = new() { WriteIndented = true };

    /// <summary>
    /// How often a shared lock is tried, <see cref="SharedRetryDelay"/> apart, before
    /// the old folder is left for a later start.
    /// </summary>
    private const int SharedAttempts = 50;

    private static readonly TimeSpan SharedRetryDelay = TimeSpan.FromMilliseconds(100);

    /// <remarks>
    /// Largest local value, in bytes, that is read to look for a path; a larger file
    /// holds no single path.
    /// </remarks>
    private const int MaxPathKeyBytes = 4 * 1024;

    /// <summary>
    /// Moves the earlier version's data over to the new folder and re-points the
    /// settings that named it.
    /// </summary>
    /// <returns>
    /// Why something stays behind although an earlier version left data (another
    /// BridaVan process held an old folder the whole wait, or moving one failed);
    /// <c>null</c> when nothing was left over. Will be moved again at the next start.
    /// </returns>
    public static string? Run()
    {
        // With BRIDAVAN_USER_DATA_DIR set, the list is empty and nothing is moved.
        _process = Run(SystemParents(Environment.GetEnvironmentVariable));
        return _process.Reason;
    }

    /// <inheritdoc cref="Run()"/>
    /// <returns>
    /// What the move did and what it still does at this moment —
    /// <see cref="UserFolderMove.Dispose"/> ends the second.
    /// </returns>
    public static UserFolderMove Run(IReadOnlyList<string> parents)
    {
        string? reason = null;
        List<FileStream> holds = [];
        // Distinct drops the duplicate when the roaming and local folders are the same path, so
        // one folder is never handled twice.
        List<(string Parent, string Legacy, string Current)> paths = [.. parents.Distinct(PathComparer).Select(
                parent => (
               Parent: parent,
               Legacy: Path.Combine(parent, "BridaVanDesktop"),
               Current: Path.Combine(parent, "BridaVan")))];
        foreach ((string parent, string legacy, string current) in paths)
        {
            string? stayed = MoveOrHold(LockPathIn(parent), legacy, current, holds);
            // Keeps the first reason; later ones are dropped but their folders are still tried.
            reason ??= stayed;
        }

        // Settings in a moved folder may still name the folder it was moved from.
        IReadOnlyList<(string Legacy, string Current)> moved = [.. paths
            .Where(p => Directory.Exists(p.Current) && !Directory.Exists(p.Legacy))
            .Select(p => (p.Legacy, p.Current))];
        foreach ((string legacy, string current) in moved)
        {
            string? document = FollowPaths(Path.Combine(current, "bridavan.json"), moved);
            string? values = FollowKeys(Path.Combine(current, "local"), moved);
            // Only one reason is returned, so a failure in the settings document hides one in the
            // local values.
            reason ??= document ?? values;
        }

        return new UserFolderMove(reason, holds);
    }

    /// <summary>
    /// Where BridaVan takes the lock over the data in <paramref name="parent"/>
    /// while it is moved: a sibling, so it survives the move of the
    /// <c>BridaVanDesktop</c> folder.
    /// </summary>
    internal static string LockPathIn(string parent) =>
        Path.Combine(parent, "BridaVanDesktop.lock");

    /// <summary>
    /// The folders an earlier version kept its data under; none when
    /// <c>BRIDAVAN_USER_DATA_DIR</c> names the user folder.
    /// </summary>
    internal static IReadOnlyList<string> SystemParents(Func<string, string?> variable) =>
        string.IsNullOrEmpty(variable("BRIDAVAN_USER_DATA_DIR"))
            ? [Environment.GetFolderPath(UserLocation.Base),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)]
            : [];

    /// <summary>
    /// Moves <paramref name="legacy"/> to <paramref name="target"/> under the lock at
    /// <paramref name="lockPath"/>, or holds that lock shared while another process
    /// keeps the old folder; <c>null</c> when nothing stays behind.
    /// </summary>
    private static string? MoveOrHold(string lockPath, string legacy, string target, List<FileStream> holds)
    {
        // Nothing to do when the old folder is gone, or when the new one already exists; a move is
        // never merged into an existing folder.
        if (!OnOldFolder(legacy, target))
        {
            return null;
        }

        string? reason = null;
        // Exclusive means no other BridaVan process is using the old folder, so it is safe to move
        // it.
        LockAttempt owned = TryLock(lockPath, FileLockMode.Exclusive);
        if (owned.Refused is { } refusal)
        {
            return Unlockable(legacy, lockPath, refusal);
        }

        // The exclusive lock is released before the shared one is taken; the state is re-checked
        // afterwards because another process may move the folder in that gap.
        using (owned.Stream)
        {
            if (owned.Stream is not null)
            {
                // No other process holds the lock: the data moves now.
                reason = TryMove(legacy, target);
            }
        }

        // The old folder is still there: another process held the lock, or the
        // move failed.
        if (!OnOldFolder(legacy, target))
        {
            return null;
        }

        // Waits up to 50 tries, 100 ms apart, which is about 4.9 s in all.
        LockAttempt shared = LockShared(lockPath);
        if (shared.Refused is { } soloRefusal)
        {
            return Unlockable(legacy, lockPath, soloRefusal);
        }

        FileStream? hold = shared.Stream;
        if (hold is null)
        {
            // Another process held the lock through the whole wait.
            return $@"The data of an earlier version stays in {legacy}, and BridaVan could not take its lock {lockPath}: another BridaVan process held it the whole wait.";
        }

        // Another process may have moved the folder while this one waited; the lock is then not
        // kept.
        if (!OnOldFolder(legacy, target))
        {
            hold.Dispose();
            return null;
        }

        // Kept until UserFolderMove.Dispose: while it is held, no other process
        // takes the lock to move the folder.
        holds.Add(hold);
        // A move error from above takes precedence over the "in use" message.
        return reason ?? $@"The data of an earlier version stays in {legacy} while another BridaVan process uses it; BridaVan moves it to {target} once none does.";
    }

    private static bool OnOldFolder(string legacy, string target) =>
        Directory.Exists(legacy) && !Directory.Exists(target);

    private static string? TryMove(string legacy, string target)
    {
        try
        {
            Directory.Move(legacy, target);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $@"The data of an earlier version stays in {legacy} until BridaVan can move it to {target}: {ex.Message}";
        }
    }

    private static string Unlockable(string legacy, string lockPath, string refused) =>
        $@"The data of an earlier version stays in {legacy}: BridaVan cannot make its lock {lockPath} ({refused}). Make the folder writable for this user.";

    /// <summary>
    /// Retries a shared lock while another process holds the lock; a refusal by the
    /// system returns at once instead of waiting.
    /// </summary>
    private static LockAttempt LockShared(string lockPath)
    {
        // Counts from 1, so SharedAttempts - 1 tries happen here and the last one happens after
        // the loop, without a sleep.
        for (int attempt = 1; attempt < SharedAttempts; attempt++)
        {
            LockAttempt ok = TryLock(lockPath, FileLockMode.Shared);
            if (ok.Stream is not null || ok.Refused is not null)
            {
                return ok;
            }

            Thread.Sleep(SharedRetryDelay);
        }

        return TryLock(lockPath, FileLockMode.Shared);
    }

    /// <summary>
    /// A lock refused <i>by the system</i> is an answer, not a timeout: waiting does
    /// not change it, so it comes back as <see cref="LockAttempt.Refused"/>.
    /// </summary>
    private static LockAttempt TryLock(string lockPath, FileLockMode mode)
    {
        try
        {
            return new LockAttempt(FileLock.TryAcquire(lockPath, mode), null);
        }
        catch (System.UnauthorizedAccessException ex)
        {
            // The trailing period is trimmed because the message sits inside parentheses in
            // Unlockable's sentence.
            return new LockAttempt(null, ex.Message.TrimEnd('.'));
        }
    }

    /// <summary>
    /// Re-points the values in the JSON settings <paramref name="document"/> that name
    /// a moved folder. A document that does not parse is left alone and named in the
    /// returned reason.
    /// </summary>
    private static string? FollowPaths(string document, IReadOnlyList<(string Legacy, string Current)> moved)
    {
        try
        {
            // A missing document, or one whose root is not an object, is left alone without a
            // reason.
            if (!File.Exists(document)
                || JsonNode.Parse(File.ReadAllText(document)) is not JsonObject settings)
            {
                return null;
            }

            if (Rewrite(settings, moved))
            {
                // Written only when something changed, so an untouched document keeps its
                // formatting.
                AtomicFile.WriteAllText(document, settings.ToJsonString(Written));
            }

            return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return "The settings in " + document + " still name the folder of an earlier version: " + ex.Message;
        }
    }

    /// <summary>True when any value was re-pointed.</summary>
    private static bool Rewrite(JsonNode node, IReadOnlyList<(string Legacy, string Current)> moved)
    {
        bool changed = false;
        if (node is JsonObject obj)
        {
            // ToList takes a snapshot, because assigning obj[name] while enumerating the object
            // itself would throw.
            foreach ((string name, JsonNode? child) in obj.ToList())
            {
                // A non-string value fails TryGetValue and is recursed into, where it does
                // nothing.
                if (child is JsonValue value && value.TryGetValue(out string? text)
                    && Followed(text, moved) is { } retargeted)
                {
                    obj[name] = retargeted;
                    changed = true;
                }
                else if (child is not null)
                {
                    changed |= Rewrite(child, moved);
                }
            }
        }
        else if (node is JsonArray array)
        {
            // OfType skips null array items.
            foreach (JsonNode? item in array.OfType<JsonNode>())
            {
                changed |= Rewrite(item, moved);
            }
        }

        return changed;
    }

    /// <summary>What <paramref name="text"/> names inside a moved folder, now; <c>null</c> otherwise.</summary>
    private static string? Followed(string text, IReadOnlyList<(string Legacy, string Current)> moved)
    {
        foreach ((string legacy, string current) in moved)
        {
            // The first matching folder wins. Example: legacy C:\A\BridaVanDesktop, current
            // C:\A\BridaVan; "C:\A\BridaVanDesktop\x" becomes "C:\A\BridaVan\x".
            if (text.Equals(legacy, PathComparison))
            {
                return current;
            }

            // A path inside the moved folder follows it.
            if (text.StartsWith(legacy + Path.DirectorySeparatorChar, PathComparison)
                || text.StartsWith(legacy + Path.AltDirectorySeparatorChar, PathComparison))
            {
                return current + text[legacy.Length..];
            }
        }

        return null;
    }

    /// <summary>
    /// Comparison of paths: case-blind on Windows, where <c>Users</c> and
    /// <c>USERS</c> name the same directory and the OS hands out either.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static IEqualityComparer<string> PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static string? FollowKeys(string local, IReadOnlyList<(string Legacy, string Current)> moved)
    {
        if (!Directory.Exists(local))
        {
            return null;
        }

        string? reason = null;
        // Skips AtomicFile temp files, which may belong to a write that is still in progress.
        foreach (string file in Directory.EnumerateFiles(local)
            .Where(f => !AtomicFile.IsTempPath(f)))
        {
            try
            {
                // Only a value that is a single path is re-pointed; a file too long
                // for one is not read.
                long size = new FileInfo(file).Length;
                // 4 KiB is the cap; a larger file is skipped without being read.
                if (size > MaxPathKeyBytes)
                    continue;

                string text = File.ReadAllText(file).Trim();
                if (Followed(text, moved) is { } retargeted)
                {
                    // The rewrite drops the surrounding whitespace that Trim removed.
                    AtomicFile.WriteAllText(file, retargeted);
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // Removed while the folder is followed: nothing left to re-point.
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                reason ??= "The setting in " + file + " still names the folder of an earlier version: " + ex.Message;
            }
        }

        return reason;
    }

    /// <summary>
    /// At most one of Stream and Refused is set; neither means another process held the lock.
    /// </summary>
    private readonly record struct LockAttempt(FileStream? Stream, string? Refused);
}
