namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Where each step-list body is scrolled, keyed by its path — one per open
/// markdown editor. A simple path→offset map with prefix moves.
/// </summary>
public sealed class EditorScrollPositions
{
    private readonly Dictionary<string, double> _scrollTopByPath = new(StringComparer.Ordinal);

    /// <summary>
    /// A path never scrolled reads 0, the top.
    /// </summary>
    public double Get(string path) => _scrollTopByPath.TryGetValue(path, out double top) ? top : 0;

    public void Set(string path, double scrollTop) => _scrollTopByPath[path] = scrollTop;

    public void Remove(string path) => _scrollTopByPath.Remove(path);

    public void RemoveUnder(string path)
    {
        // The keys are copied first, because removing from a dictionary while enumerating it
        // throws.
        foreach (string key in _scrollTopByPath.Keys.Where(k => IsSelfOrDescendant(k, path)).ToList())
        {
            _scrollTopByPath.Remove(key);
        }
    }

    public void Move(string oldPath, string newPath)
    {
        foreach (string key in _scrollTopByPath.Keys.Where(k => IsSelfOrDescendant(k, oldPath)).ToList())
        {
            double top = _scrollTopByPath[key];
            _scrollTopByPath.Remove(key);
            // For example, Move("a/b", "x") turns "a/b/c.md" into "x/c.md" and "a/b" into "x", and
            // each keeps its offset.
            _scrollTopByPath[key == oldPath ? newPath : newPath + key[oldPath.Length..]] = top;
        }
    }

    public void Clear() => _scrollTopByPath.Clear();

    /// <summary>
    /// The "/" separator keeps "a/bc" from counting as under "a/b". The prefix test ignores case,
    /// while the dictionary keys are ordinal, so "A/B/c" is treated as under "a/b".
    /// </summary>
    private static bool IsSelfOrDescendant(string candidate, string ancestor) =>
        candidate == ancestor || candidate.StartsWith(ancestor + "/", StringComparison.OrdinalIgnoreCase);
}
