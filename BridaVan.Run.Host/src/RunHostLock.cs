using BridaVan.Persistence;

namespace BridaVan.Run.Host;

/// <summary>
///     The run service&#x27;s single instance per user.
/// </summary>
internal static class RunHostLock
{
    /// <summary>The service&#x27;s lock file name, behind the locks folder.</summary>
    internal const string FileName = "run-host.lock";

    /// <summary>The locked file, or <c>null</c> and the reason when this process cannot hold the service.</summary>
    /// <param name="locksDir">The locks folder.</param>
    internal static (FileStream?, string? Failure) Open(string locksDir)
    {
        try
        {
            // The folder is created first so a missing folder is not mistaken for a held lock.
            Directory.CreateDirectory(locksDir);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return (null, Failure(locksDir, exception));
        }
        try
        {
            // A null stream from the acquire, with no reason, means another process holds the
            // lock.
            return (FileLock.TryAcquire(Path.Combine(locksDir, FileName), FileLockMode.Exclusive), null);
        }
        catch (UnauthorizedAccessException exception)
        {
            // no access to the locks folder, not a second host
            return (null, Failure(locksDir, exception));
        }
    }

    private static string Failure(string locksDir, Exception cause) => $"The run service cannot use its locks folder '{locksDir}': {cause.Message}";
}
