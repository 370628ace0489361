namespace BridaVan.TestCenter.Services;

/// <summary>
/// The details page's file-tree expanded-path sets, keyed by page and tree within it —
/// component instances are re-created when the page is revisited, and a tree's own state
/// would be needlessly thrown away with them. Scoped to the app, not the page, so the sets
/// are shared across visits (exact key: a separator could collide in either direction).
/// </summary>
public sealed class FileTreeState
{
    private readonly Dictionary<string, HashSet<string>> _expandedByTree = new(StringComparer.Ordinal);

    /// <summary>The paths copied in a tree's panes, for the paste entry in their right-click menus.</summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _clipboardByTree = new(StringComparer.Ordinal);

    public IReadOnlyList<string> GetClipboard(string treeKey)
        => _clipboardByTree.TryGetValue(treeKey, out var paths) ? paths : [];

    public void SetClipboard(string treeKey, IReadOnlyList<string> paths) => _clipboardByTree[treeKey] = paths;

    /// <summary>
    /// Returns the live set, so callers expand and collapse in place and the change persists across
    /// visits.
    /// </summary>
    public HashSet<string> Get(string treeKey)
    {
        if (!_expandedByTree.TryGetValue(treeKey, out var expanded))
        {
            // @quality-exception: assignment between the local and the dictionary entry
            _expandedByTree[treeKey] = expanded = new HashSet<string>(StringComparer.Ordinal);
        }

        return expanded;
    }

    /// <summary>
    /// Stores the caller's own instance, so later Get calls return that same set.
    /// </summary>
    public void Set(string treeKey, HashSet<string> expanded) => _expandedByTree[treeKey] = expanded;

    /// <summary>
    /// For example, KeyFor("/details", "p", "tests") gives "/details\np\ntests".
    /// </summary>
    public static string KeyFor(string pagePath, string projectPath, string rootRelativePath)
        => $"{pagePath}\n{projectPath}\n{rootRelativePath}";
}
