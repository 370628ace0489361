namespace BridaVan.AppData.Settings;

using BridaVan.AppData.Storage;
using BridaVan.Persistence;

/// <summary>
/// Advisory lock over a settings document, shared by every process of this user.
/// Writers take it exclusively; one held past the wait refuses the change.
/// </summary>
public sealed class SettingsLock
{
    /// <summary>
    /// Upper bound on the wait. Writes last milliseconds; a lock held past this is
    /// treated as never released and the change is refused rather than queued.
    /// </summary>
    public static readonly TimeSpan DefaultMaxWait = TimeSpan.FromSeconds(5);

    /// <summary>How often the lock is tried while waiting. Coarse on purpose: contention is rare.</summary>
    public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMilliseconds(100);

    private readonly string _directory;
    private readonly TimeSpan _maxWait;
    private readonly TimeSpan _retryInterval;

    public SettingsLock(string directory, TimeSpan? maxWait = null, TimeSpan? retryInterval = null)
    {
        this._directory = directory;
        // Null arguments fall back to the defaults: 5 s of waiting, with a try every 100 ms.
        this._maxWait = maxWait ?? DefaultMaxWait;
        this._retryInterval = retryInterval ?? DefaultRetryInterval;
    }

    /// <summary>
    /// One lock file per document, in locks/settings under Root.
    /// </summary>
    public static SettingsLock InAppData() =>
        new(Path.Combine(AppDataPaths.LocksDir, "settings"));

    /// <summary>
    /// Waits for the lock; throws <see cref="SettingBusyException"/> when another
    /// holder keeps it longer than the wait.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(string document, CancellationToken cancellationToken = default) =>
        await FileLock.AcquireAsync(
            Path.Combine(this._directory, AppDataPaths.Sanitize(document) + ".lock"),
            this._maxWait,
            this._retryInterval,
            FileLockMode.Exclusive,
            cancellationToken).ConfigureAwait(false)
            ?? throw new SettingBusyException(document, this._maxWait);
}
