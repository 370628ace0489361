namespace BridaVan.AppData.Storage;

using BridaVan.Persistence;

/// <summary>What <see cref="UserFolderMigration"/> did at this start, and keeps doing until <see cref="Dispose"/>.</summary>
public sealed class UserFolderMove : IDisposable
{
    /// <summary>
    /// Takes ownership of the streams; they are closed only by Dispose.
    /// </summary>
    internal UserFolderMove(string? reason, List<FileStream> holds)
    {
        this.Reason = reason;
        this._holds = holds;
    }

    private readonly List<FileStream> _holds;

    /// <summary>Why something stays behind; <c>null</c> when nothing was left over. Will be moved again.</summary>
    public string? Reason { get; }

    /// <summary>
    /// Whether this process holds the lock over an earlier version's folder until
    /// <see cref="Dispose"/>.
    /// </summary>
    public bool HoldsAnOldFolder => this._holds.Count > 0;

    /// <summary>
    /// Releasing the locks lets another process move the old folder. Calling Dispose twice is
    /// harmless, since the list is cleared.
    /// </summary>
    public void Dispose()
    {
        foreach (FileStream hold in this._holds)
        {
            hold.Dispose();
        }

        this._holds.Clear();
    }
}
