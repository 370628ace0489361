namespace BridaVan.DesignSystem;

/// <summary>
/// Remembers which page asides the person left collapsed, for the rest of the
/// session. Register it as a scoped service, one instance per circuit.
/// </summary>
public sealed class PageAsideMemory
{
    /// <summary>
    /// Keys compare ordinally, so case must match exactly. An unknown key reads as not collapsed.
    /// </summary>
    public bool IsCollapsed(string key) => _collapsed.Contains(key);

    /// <summary>Write the choice through, so every aside with the key agrees.</summary>
    public void SetCollapsed(string key, bool collapsed)
    {
        // Adding twice or removing a missing key changes nothing.
        if (collapsed) _collapsed.Add(key);
        else _collapsed.Remove(key);
    }

    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
}
