namespace BridaVan.Persistence;

/// <summary>
/// A lock on a file, held for as long as the returned <see cref="System.IO.FileStream"/> is open. Releasing it is just
/// disposing the stream.
/// </summary>
public static class FileLock
{
    /// <summary>Tries to take the lock: a stream only when the file isn't already locked by someone else, otherwise null.</summary>
    public static FileStream? TryAcquire(string path, FileLockMode mode = FileLockMode.Exclusive)
    {
        // Resolving to a full path first means a bare file name still yields its folder, so the
        // folder is created before the open and a missing folder doesn't surface as an IOException
        // read as "locked".
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        try
        {
            // OpenOrCreate means the lock file is created on first use and never truncated; its
            // contents play no part in the lock.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, Share(mode));
        }
        catch (IOException)
        {
            // Any IOException counts as locked, so other IO failures on the path also come back as
            // null rather than as an exception.
            return null; // locked by another process
        }
    }

    /// <summary>
    /// Tries <see cref="TryAcquire"/> up to <paramref name="attempts"/> times, sleeping <paramref name="retryDelay"/> in
    /// between; null when the file is still locked after the last attempt.
    /// </summary>
    public static FileStream? Acquire(string path, int attempts, TimeSpan retryDelay, FileLockMode mode = FileLockMode.Exclusive)
    {
        // The loop runs attempts minus one times and the last try sits after it, so there's no
        // sleep after the final failure; attempts of zero or less still try once.
        for (var attempt = 1; attempt < attempts; attempt++)
        {
            if (TryAcquire(path, mode) is { } stream)
            {
                return stream;
            }
            Thread.Sleep(retryDelay);
        }

        return TryAcquire(path, mode);
    }

    /// <summary>Waits for the lock for up to about <paramref name="maxWait"/>; null when the file is still locked.</summary>
    public static async Task<FileStream?> AcquireAsync(
        string path,
        TimeSpan maxWait,
        TimeSpan retryInterval,
        FileLockMode mode = FileLockMode.Exclusive,
        CancellationToken cancellationToken = default)
    {
        // Example: maxWait of 1 s and retryInterval of 100 ms give 10 attempts, so nine pauses; a
        // zero interval counts as one tick, and the result is at least one attempt.
        var attempts = Math.Max(1, (int)(maxWait.Ticks / Math.Max(1L, retryInterval.Ticks)));

        for (var attempt = 1; attempt < attempts; attempt++)
        {
            if (TryAcquire(path, mode) is { } stream)
            {
                return stream;
            }
            // Cancellation surfaces here as an exception from the delay, not as a null result.
            await Task.Delay(retryInterval, cancellationToken).ConfigureAwait(false);
        }

        return TryAcquire(path, mode);
    }

    private static FileShare Share(FileLockMode mode) => mode == FileLockMode.Shared
        ? FileShare.ReadWrite // shared holders coexist
        : FileShare.None;    // exclusive: nobody else can open the lock file until we're done
}
