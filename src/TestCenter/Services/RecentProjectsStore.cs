using BridaVan.Shared;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Models;

using System.Text.Json;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// The most recently attached folders, persisted newest first and bounded to
/// <see cref="MaxRecents"/>. The folder being attached always leads the list.
///
/// Entries are checked only at load: one without a path is dropped. A store that turns
/// out inconsistent yields an empty list (best-effort, INV-1) and no further writes for
/// this session.
///
/// Refreshing an entry orders by open time.
/// </summary>
public sealed class RecentProjectsStore
{
    /// <summary>
    /// The storage key. Changing it orphans every remembered folder: the old entries no
    /// longer load.
    /// </summary>
    public const string StorageKey = "recent_projects";

    /// <summary>
    /// The version of the document <see cref="StorageKey"/> holds. A document of any other
    /// version is not read.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>How many folders the list keeps.</summary>
    public const int MaxRecents = 5;

    /// <summary>
    /// Provider-neutral, like the stores under it: a host that remembers nothing returns
    /// an empty list (and <see cref="IsAvailable"/> says so).
    /// </summary>
    private readonly VersionedStore<RecentProjectsDocument>? _store;
    private bool _writesSuppressed;

    public RecentProjectsStore(ILocalStorage? storage)
    {
        if (storage is not null)
        {
            _store = new VersionedStore<RecentProjectsDocument>(
                storage, StorageKey, CurrentVersion, Serialize, Deserialize);
        }
    }

    /// <summary>
    /// False when the host provides no storage.
    /// </summary>
    public bool IsAvailable => _store is not null;

    /// <summary>
    /// The remembered folders, without entries that have no path. Only the current
    /// version loads.
    /// </summary>
    public async Task<IReadOnlyList<RecentProject>> LoadAsync()
    {
        if (_store is null)
        {
            return [];
        }
        try
        {
            var document = await _store.LoadAsync();
            // A document that deserialized to null, including one of another version, reads as an
            // empty list.
            if (document?.Entries is null)
            {
                return [];
            }
            // Whitespace-only paths are dropped too, since DirectoryInfo would reject them.
            return [.. document.Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.FullPath))
                .Select(e => new RecentProject(new DirectoryInfo(e.FullPath), e.LastOpenedAtUtc))];
        }
        catch (InvalidOperationException)
        {
            // An inconsistent store: stop writing for this session so it is not
            // overwritten. The host keeps working.
            _writesSuppressed = true;
            return [];
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return [];
        }
    }

    /// <summary>
    /// Writes the list back. Best-effort (INV-1): the caller has the list in memory;
    /// full storage must not fail the attach itself.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<RecentProject> recents)
    {
        // Once a load found the store inconsistent, saves are skipped so the unreadable document
        // stays as it was.
        if (_store is null || _writesSuppressed)
        {
            return;
        }
        try
        {
            RecentProjectsDocument document = new()
            {
                Entries =
                [
                    .. recents.Select(r => new RecentProjectEntry
                    {
                        FullPath = r.FullPath,
                        LastOpenedAtUtc = r.LastOpenedAt,
                    })
                ]
            };
            await _store.SaveAsync(document);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Best-effort (INV-1): the folder is attached in memory; the next
            // successful write persists it.
        }
    }

    /// <summary>
    /// Puts <paramref name="path"/> at the front of the list and persists. <paramref name="known"/>
    /// is the in-memory list (including the folder itself when not yet persisted).
    /// </summary>
    public async Task<IReadOnlyList<RecentProject>> AddAsync(
        string path,
        IReadOnlyList<RecentProject>? known = null)
    {
        // The timestamp is taken before loading, so this entry is the newest and Merge keeps it
        // first even when the same path is persisted or known with an older time.
        RecentProject current = new(new DirectoryInfo(path), DateTimeOffset.UtcNow);
        IReadOnlyList<RecentProject> persisted = await LoadAsync();
        IReadOnlyList<RecentProject> knownList = known ?? [];
        // Current comes first so DistinctBy keeps it over any older entry for the same path;
        // persisted entries then win over known ones with the same path.
        IReadOnlyList<RecentProject> recents = Merge([current, .. persisted, .. knownList]);
        await SaveAsync(recents);
        return recents;
    }

    /// <summary>Drops one remembered folder and persists.</summary>
    public async Task<IReadOnlyList<RecentProject>> RemoveAsync(
        string path, IReadOnlyList<RecentProject>? known = null)
    {
        string gone = new DirectoryInfo(path).FullName;
        IReadOnlyList<RecentProject> persisted = await LoadAsync();
        IReadOnlyList<RecentProject> knownList = known ?? [];
        // Merging before filtering caps the list at MaxRecents first, so removing one entry can
        // leave four even when more folders were known.
        List<RecentProject> recents = [.. Merge([.. persisted, .. knownList])
            .Where(r => !SamePath(r.FullPath, gone))];
        await SaveAsync(recents);
        return recents;
    }

    /// <summary>
    /// The pure list discipline: newest first, one entry per path (case-insensitive, so
    /// cosmetic differences do not split one folder in two), capped at
    /// <see cref="MaxRecents"/>, with refreshes ordered by open time.
    /// </summary>
    public static IReadOnlyList<RecentProject> Merge(IEnumerable<RecentProject> recents)
    {
        List<RecentProject> merged = [];
        // DistinctBy keeps the first occurrence in input order, not the newest, so callers must
        // put the freshest entry first; ordering and the cap apply only after duplicates are gone.
        merged.AddRange(recents
            .DistinctBy(r => r.FullPath, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(r => r.LastOpenedAt)
            .Take(MaxRecents));
        return merged;
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forgets every remembered folder. Best-effort (INV-1).
    /// </summary>
    public async Task ClearAsync()
    {
        // Clearing is also skipped after an inconsistent load, so nothing touches the document for
        // the rest of the session.
        if (_store is null || _writesSuppressed)
        {
            return;
        }
        try
        {
            await _store.RemoveAsync();
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
        }
    }

    /// <summary>
    /// The document as plain JSON, read back only at <see cref="CurrentVersion"/>.
    /// </summary>
    private static string Serialize(RecentProjectsDocument doc) => JsonSerializer.Serialize(doc);

    /// <summary>
    /// Any version other than CurrentVersion yields null, which LoadAsync turns into an empty list.
    /// </summary>
    private static RecentProjectsDocument? Deserialize(string json, int version) =>
        version == CurrentVersion ? JsonSerializer.Deserialize<RecentProjectsDocument>(json) : null;
}
