using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// Nested checklist of a folder's immediate children, each with a checkbox -
/// the same path-based selection set the test list uses, shown as a tree.
/// </summary>
public partial class TestSelectionTree : ComponentBase
{
    /// <summary>
    /// Every row's folder entry and every nested tree are read from this folder, so it must be set
    /// before the first render.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Folder Root { get; set; } = null!;

    /// <summary>
    /// Matched by ordinal prefix for subtrees but by exact Contains for rows; folder entries end in
    /// '/', which keeps "a/" from matching "ab/".
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<string> Selected { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Only passed to coverage counting and down to nested trees; row order comes from DisplayNodes
    /// over Root and Selected.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<string> TreeOrder { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The parent folder names its content, so every row under it is implied and shows as ticked.
    /// </summary>
    [Parameter]
    public bool Covered { get; set; }

    /// <summary>
    /// One row click with its modifier: Ctrl/Cmd toggles the row, Shift extends the selection.
    /// </summary>
    [Parameter]
    public EventCallback<SelectionGesture> OnSelect { get; set; }

    /// <summary>
    /// Reused across renders to bind each row's entry into its handlers.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    /// <summary>
    /// Shift wins over Ctrl/Cmd when both are held; Meta and Ctrl count the same so Cmd works on
    /// macOS.
    /// </summary>
    private static SelectionModifier ModifierOf(MouseEventArgs e) => e.ShiftKey
        ? SelectionModifier.Shift
        : e.MetaKey || e.CtrlKey ? SelectionModifier.Ctrl : SelectionModifier.None;

    [Parameter]
    public EventCallback<(string EntryA, string EntryB)> OnReorder { get; set; }

    [Parameter]
    public EventCallback<(string FolderEntry, IReadOnlyList<string> ChildEntries)> OnReorderChildren { get; set; }

    /// <summary>
    /// A row shows its drag grip only when its entry is ordered: every row under a covered folder,
    /// otherwise a selected file or a folder with a selection beneath it.
    /// </summary>
    private bool IsOrdered(string entry) => Covered || (entry.EndsWith('/') ? HasSelectionInSubtree(entry) : Selected.Contains(entry));

    // Collapsed by default; an explicit branch expands only when its subtree already has selected entries
    // (so saved paths under it are visible), and a toggle overrides that default per folder for this edit.
    private readonly Dictionary<string, bool> _expandOverride = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by folder path, not entry, so the override survives a change in what the entry string
    /// looks like.
    /// </summary>
    private bool IsExpanded(string path, string entry)
    {
        // An explicit toggle always beats the selection-based default.
        if (_expandOverride.TryGetValue(path, out var overridden)) return overridden;
        // With no override and no selection below, the folder stays collapsed and nothing is
        // recorded, so a later selection beneath it can still expand it.
        if (!HasSelectionInSubtree(entry)) return false;
        // The first expansion is pinned, so deselecting everything beneath it later does not
        // collapse it under the user.
        _expandOverride[path] = true;
        return true;
    }

    /// <summary>
    /// Reads the current state through IsExpanded, so the first toggle of a default-expanded folder
    /// collapses it.
    /// </summary>
    private void ToggleExpanded(string path, string entry) => _expandOverride[path] = !IsExpanded(path, entry);

    /// <summary>
    /// Ordinal and case-sensitive, unlike the case-insensitive expand map.
    /// </summary>
    private bool HasSelectionInSubtree(string entry) => Selected.Any(e => e.StartsWith(entry, StringComparison.Ordinal));

    // How many of a partly selected folder's tests are selected.
    private string CoverageHint(string entry)
    {
        // Counts come from TreeOrder and Selected together; for example 2 of 5 tests ticked reads
        // "2 of 5 selected".
        var coverage = PlanSelection.Coverage(Selected, TreeOrder, entry);
        return $"{coverage.Selected} of {coverage.Total} selected";
    }
}
