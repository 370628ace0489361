using BridaVan.TestCenter.Components.Editor;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Editor tabs and their view toggles that outlive the component (scoped to the app so they
/// survive dialogs and details pages), keyed by project. Per-project: the same item IDs exist in
/// every project, so a flat model would reopen a test of one project inside another.
/// </summary>
public sealed class EditorTabState
{
    /// <summary>
    /// Ordinal comparison means roots differing only in case get separate tab sets.
    /// </summary>
    private readonly Dictionary<string, EditorTabSet> _byProject = new(StringComparer.Ordinal);

    public EditorTabSet For(string? projectRoot)
    {
        // A null root maps to the empty-string key, so every caller without a project shares one
        // tab set.
        var key = projectRoot ?? string.Empty;
        if (!_byProject.TryGetValue(key, out var tabs))
        {
            // @quality-exception: assignment between the local and the dictionary entry
            _byProject[key] = tabs = new EditorTabSet();
        }

        return tabs;
    }
}

/// <summary>The editor tabs of one open project.</summary>
public sealed class EditorTabSet
{
    public List<string> OpenIds { get; } = [];
    public HashSet<string> SourceMode { get; } = new(StringComparer.Ordinal);
    public EditorScrollPositions Scroll { get; } = new();
    public string? ActiveId { get; set; }

    /// <summary>Closes the tabs whose item no longer exists, so files and items do not haunt as ghost tabs.</summary>
    public void KeepOnly(Func<string, bool> stillExists)
    {
        // @quality-exception: one pass over the open tabs, dropping the missing ones
        foreach (var id in OpenIds.Where(id => !stillExists(id)).ToList())
        {
            // The missing IDs were snapshotted by ToList first, because removing from OpenIds
            // while enumerating it would throw.
            OpenIds.Remove(id);
            SourceMode.Remove(id);
            Scroll.Remove(id);
        }

        // @quality-exception: the view switches if its tab closed
        if (ActiveId is not null && !stillExists(ActiveId))
        {
            // Falls back to the last remaining tab, or null once no tabs are left.
            ActiveId = OpenIds.LastOrDefault();
        }
    }
}
