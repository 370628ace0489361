namespace BridaVan.Shared.IO;

/// <summary>
/// Writes a file atomically: into a hidden sibling with a <c>.tmp</c> extension first, then one move into place
/// (<see cref="File.Move(string,string,bool)"/> overwrites — same folder, same volume), retrying transient move failures.
/// </summary>
public static partial class AtomicFile
{
    /// <summary>
    /// Four tries inside the loop plus one final try whose failure propagates.
    /// </summary>
    private const int MoveAttempts = 5;

    private const int MoveRetryBackoffMilliseconds = 20;

    /// <summary>
    /// IsTempPath depends on this suffix and the leading dot added in TempPathFor; changing one
    /// without the other leaves debris unrecognized.
    /// </summary>
    private const string TempSuffix = ".tmp";

    /// <summary>
    /// <see cref="File.WriteAllText(string, string)"/>, atomically.
    /// </summary>
    public static Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default) =>
        WriteAsync(path, (temp, ct) => File.WriteAllTextAsync(temp, contents, ct), cancellationToken);

    /// <inheritdoc cref="WriteAllTextAsync(string, string, CancellationToken)"/>
    public static void WriteAllText(string path, string contents)
    {
        var temp = TempPathFor(path);

        try
        {
            File.WriteAllText(temp, contents);
            MoveIntoPlace(temp, path);
        }
        finally
        {
            // Runs after a successful move too, when the temp is already gone, so it has to
            // tolerate a missing file.
            DeleteQuietly(temp);
        }
    }

    /// <summary>Same atomic move, but the caller writes the file: for large payloads the caller must not buffer whole.</summary>
    public static async Task WriteAsync(string path, Func<string, CancellationToken, Task> write, CancellationToken cancellationToken = default)
    {
        var temp = TempPathFor(path);

        try
        {
            // The callback must write to the temp path it is given, not to the target, or the move
            // has nothing to place.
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

    /// <summary>
    /// <see cref="Directory.Delete(string, bool)"/>'s counterpart of <see cref="DeleteQuietly"/>: IO and access errors are ignored.
    /// </summary>
    private static void DeleteFolderQuietly(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Left behind as debris.
        }
    }

    /// <summary>
    /// Recognizes temp debris by the same criterion <see cref="TempPathFor"/> uses: a leading dot and the temp suffix.
    /// </summary>
    public static bool IsTempPath(string path)
    {
        var name = Path.GetFileName(path);

        return name.StartsWith('.') && name.EndsWith(TempSuffix, StringComparison.Ordinal);
    }

    /// <summary>
    /// A unique sibling of <paramref name="path"/>; temp names start with a dot and end with the temp suffix.
    /// </summary>
    public static string TempPathFor(string path)
    {
        var full = Path.GetFullPath(path);

        return Path.Combine(
            Path.GetDirectoryName(full) ?? throw new ArgumentException($"'{path}' has no parent folder to write beside.", nameof(path)),
            $".{Path.GetFileName(full)}.{Guid.NewGuid():N}{TempSuffix}");
    }

    /// <summary>Moves the temp file over <paramref name="path"/>, retrying transient failures with a growing pause.</summary>
    private static void MoveIntoPlace(string temp, string path)
    {
        for (var attempt = 1; attempt < MoveAttempts; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Pauses grow linearly: 20, 40, 60, then 80 ms, about 200 ms in all before the
                // final try.
                Thread.Sleep(MoveRetryBackoffMilliseconds * attempt);
            }
        }

        // This last try is outside the catch, so a persistent failure reaches the caller, and the
        // finally block then removes the temp.
        File.Move(temp, path, overwrite: true);
    }

    private static void DeleteQuietly(string temp)
    {
        try
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Debris only.
        }
    }
}
