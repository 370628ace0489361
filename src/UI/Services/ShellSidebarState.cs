namespace BridaVan.UI.Services;

/// <summary>
/// The desktop shell's layout state, cascaded by <see cref="Components.Layout.AppShell"/>: whether
/// the rail shows its labels, whether the side panel is open on a narrow window, and which side the
/// panel sits on. Raises <see cref="Changed"/> after every change.
/// </summary>
public sealed class ShellSidebarState
{
    /// <summary>Whether the rail is expanded, labels beside the icons.</summary>
    public bool RailExpanded { get; private set; }

    /// <summary>Whether the rail is shown expanded; the top bar's toggle reads it.</summary>
    public bool RailShown => RailExpanded;

    /// <summary>The Lucide icon of the rail toggle: "close" while the rail is expanded.</summary>
    public string RailToggleIcon => RailExpanded ? "panel-left-close" : "panel-left-open";

    /// <summary>Whether the side panel is open over a window too narrow to keep it beside the page.</summary>
    public bool NarrowPaneOpen { get; private set; }

    // Left by default: the pages point at "the tree on the left", the panel toggle shows panel-left.
    public PaneSide PaneSide { get; private set; } = PaneSide.Left;

    public event Action? Changed;

    public void ToggleRail()
    {
        RailExpanded = !RailExpanded;
        Changed?.Invoke();
    }

    public void TogglePaneForWidth()
    {
        NarrowPaneOpen = !NarrowPaneOpen;
        Changed?.Invoke();
    }

    public void SetPaneSide(PaneSide side)
    {
        if (side == PaneSide) return;
        PaneSide = side;
        Changed?.Invoke();
    }
}
