namespace BridaVan.DesignSystem;

/// <summary>
/// Open state for a page's side panel. Shared between the page shell on the left
/// and other parts of the page, so a trigger in a toolbar further down can say,
/// “Show context”.
/// </summary>
public sealed class PageAsideState
{
    public PageAsideState()
    {
    }

    /// <summary>
    /// The instance that survives a refresh. Set <paramref name="key"/> for it. A key
    /// names the aside on this page, so two asides on one page can keep apart.
    /// </summary>
    public PageAsideState(PageAsideMemory? memory, string? key)
    {
        _memory = memory;
        _key = key;
        // Without memory the aside starts expanded. With memory but no key, the lookup gets null.
        Collapsed = memory?.IsCollapsed(key!) == true;
    }

    private readonly PageAsideMemory? _memory;
    private readonly string? _key;

    /// <summary>Whether the panel is shown.</summary>
    public bool Open { get; private set; }

    /// <summary>
    /// True while the panel is collapsed down to a sliver. Independent of
    /// <see cref="Open"/>, and kept when the panel closes, so collapsing it does not
    /// forget that it was collapsed.
    /// </summary>
    public bool Collapsed { get; private set; }

    public event Action? Changed;

    public void Toggle()
    {
        // A collapsed panel toggles straight to open and expanded, not closed.
        if (Collapsed) { Set(true, false); return; }
        Set(!Open, Collapsed);
    }

    public void Close() => Set(false, Collapsed);

    /// <summary>
    /// Collapsing also closes, while Close keeps the collapsed flag.
    /// </summary>
    public void Collapse() => Set(false, true);

    public void Expand() => Set(Open, false);

    private void Set(bool open, bool collapsed)
    {
        // Ignores no-op changes, so Changed never fires without a real change and memory isn't
        // rewritten.
        if (open == Open && collapsed == Collapsed) return;
        // Memory is written only when the collapsed flag changes and a key exists. Open is never
        // remembered.
        if (collapsed != Collapsed && _key is not null) _memory?.SetCollapsed(_key, collapsed);
        Open = open;
        Collapsed = collapsed;
        // Raised after both properties are set, so handlers see the final state.
        Changed?.Invoke();
    }
}
