using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Shared.IO;

/// <summary>
/// Replaces a file's contents without ever leaving a reader a file that is only part there.
/// <para>
/// A live preview of a report reads the manifest on a timer while a run is still rewriting it.
/// Writing in place gives that reader a length-0 file, which for JSON is strictly worse than the
/// file not existing yet: it parses as a FAILED document and would say "the report failed to load"
/// during the ordinary few milliseconds every write takes. This writes to a sibling and moves it
/// into place, for every document a preview can read.
/// </para>
/// </summary>
public static partial class AtomicFile
{
    /// <summary>
    /// How many times the move is retried before being treated as something real.
    /// <para>
    /// <b>Magic values:</b> enough that the occasional scanner or backup agent is absorbed, few
    /// enough that a genuinely locked file throws instead of stalling the run for seconds. The two
    /// cost nothing on a machine nothing is reading.
    /// </para>
    /// </summary>
    private const int MoveAttempts = 5;

    /// <summary>
    /// <b>Magic value:</b> the pause before attempt <c>n + 1</c>: long enough for a release of
    /// milliseconds to clear, short because the caller is a screenshot the model is about to read.
    /// </summary>
    private const int MoveRetryBackoffMilliseconds = 20;

    /// <summary>
    /// <b>Magic value:</b> tells a half-written file apart from a report's own file at a glance
    /// and keeps a newer report's cleanup of its own folder off it.
    /// </summary>
    private const string TempSuffix = ".tmp";

    /// <summary>Writes text atomically (see <see cref="AtomicFile"/>).</summary>
    public static Task WriteAllTextAsync(
        string path, string contents, CancellationToken cancellationToken = default) =>
        WriteAsync(path, (temp, ct) => File.WriteAllTextAsync(temp, contents, ct), cancellationToken);

    /// <summary>Writes text atomically, synchronously, for the baseline store.</summary>
    public static void WriteAllText(string path, string contents)
    {
        // Each call gets a fresh GUID name, so concurrent writes of one path never share a temp
        // file.
        string temp = TempPathFor(path);
        try
        {
            File.WriteAllText(temp, contents);
            // The move follows the write so the destination only ever receives a closed, complete
            // file.
            MoveIntoPlace(temp, path);
        }
        finally
        {
            // Runs even when the write or move throws; after a successful move the temp is gone
            // and this is a no-op.
            DeleteQuietly(temp);
        }
    }

    /// <summary>
    /// Builds the content next to the destination and puts it there in one move, so the destination
    /// is only ever absent or complete. <paramref name="write"/> is given the path of a file that
    /// does not and never will exist on its own.
    /// </summary>
    public static async Task WriteAsync(
        string path, Func<string, CancellationToken, Task> write, CancellationToken cancellationToken = default)
    {
        string temp = TempPathFor(path);
        try
        {
            // The temp is written in full before any move; a cancellation or failure here leaves
            // the destination as it was.
            await write(temp, cancellationToken);
            MoveIntoPlace(temp, path);
        }
        finally
        {
            DeleteQuietly(temp);
        }
    }

    /// <summary>
    /// Removes a folder by first moving it to a hidden sibling temp name, then deleting that quietly, so the folder
    /// leaves its place in one step.
    /// </summary>
    public static void DeleteDirectory(string folder)
    {
        // Trimming the separator matters: with "a/b/" the file name would be empty and the temp
        // would land inside the folder instead of beside it.
        var temp = TempPathFor(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        // Once this move succeeds the folder is gone from its place even if the deletion
        // afterwards fails partway.
        Directory.Move(folder, temp);
        DeleteFolderQuietly(temp);
    }

    /// <summary>Removes a folder without anyone else in the run caring whether it was still there.</summary>
    private static void DeleteFolderQuietly(string folder)
    {
        try
        {
            // Recursive so a folder holding files still goes in one call.
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An antivirus scanner can still be reading the temp folder. The leak is bounded (the next run's
            // cleanup takes anything this run's age says is dead), and failing here would turn a
            // finished fill into an error nobody can act on.
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> names one of these temp files rather than a report's own file. The
    /// leading dot is the signal: no report file starts with one.
    /// </summary>
    public static bool IsTempPath(string path)
    {
        string name = Path.GetFileName(path);
        // Both the leading dot and the suffix are required, so a report's own ".tmp" file without
        // a dot is not taken for a temp.
        return name.StartsWith('.') && name.EndsWith(TempSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The name a write of <paramref name="path"/> lands in beside it <b>before its move</b>.
    /// <para>
    /// The leading dot and the temp suffix tell it apart from a report's own file (see
    /// <see cref="IsTempPath"/>), and a GUID keeps two writes of one path from sharing it.
    /// </para>
    /// </summary>
    public static string TempPathFor(string path)
    {
        // The full path is resolved first so a bare file name still has a folder to write beside.
        string full = Path.GetFullPath(path);
        return Path.Combine(
            Path.GetDirectoryName(full)
                ?? throw new ArgumentException($"'{path}' has no parent folder to write beside.", nameof(path)),
            $".{Path.GetFileName(full)}.{Guid.NewGuid():N}{TempSuffix}");
    }

    /// <summary>
    /// Moves a finished temp file over its destination, in that order, so the destination name is only
    /// ever bound to a complete file.
    /// </summary>
    /// <remarks>
    /// Delete-then-move would leave the destination absent for a beat: a live preview reads it on a
    /// timer, so that beat is a 404 or an empty document frame. Overwriting in place closes the beat.
    /// On platforms where overwriting an open file does not work the move refuses, and the retries
    /// give a contending reader its moment(s).
    /// </remarks>
    private static void MoveIntoPlace(string temp, string path)
    {
        // Runs MoveAttempts - 1 guarded tries, so with 5 attempts there are 4 here and one
        // unguarded after; the waits add up to 20 + 40 + 60 + 80 = 200 ms at most.
        for (int attempt = 1; attempt < MoveAttempts; attempt++)
        {
            try
            {
                // Overwrite replaces the destination in one step, so it is never absent between
                // the old and new content.
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The wait grows with each attempt, so short locks clear early and longer ones get
                // more room.
                Thread.Sleep(MoveRetryBackoffMilliseconds * attempt);
            }
        }
        // The last attempt's own exception propagates with its own message.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Removes the temp file unless the move already consumed it. Best effort: an antivirus scanner can
    /// hold a file just written and refuse the delete, and failing the step over cleanup leaves nothing
    /// but the leak the next run's cleanup removes anyway.
    /// </summary>
    private static void DeleteQuietly(string temp)
    {
        try
        {
            // Checked first because a successful move has already taken the temp name.
            if (File.Exists(temp))
                File.Delete(temp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cleanup failed; the file is still a temp, so the leak is bounded and self-healing.
        }
    }
}
