using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;
using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Plans;

/// <summary>
/// Drag-to-reorder within one level of the tree: the <see cref="DragGrip"/> starts a drag, the hovered
/// row shows the drop line, and the drop is forwarded to the page - as the folder's new child order
/// inside a covered folder, as a source/target pair otherwise.
/// </summary>
public partial class TestSelectionTree
{
    /// <summary>
    /// Set only by a DragGrip starting a drag; null means no drag is live, which every drag handler
    /// checks first.
    /// </summary>
    private string? _dragSource;

    /// <summary>
    /// The one row showing a drop line; kept so leave and over events can tell whether a repaint is
    /// needed.
    /// </summary>
    private string? _dragOverEntry;

    private void HandleDragStart(string entry) => _dragSource = entry;

    private void HandleDragEnd()
    {
        _dragSource = null;
        _dragOverEntry = null;
    }

    /// <summary>
    /// Repaints only when the hovered row changes.
    /// </summary>
    private void HandleDragOver(string entry)
    {
        // Hovering before a drag starts, or over the dragged row itself, shows no line.
        if (_dragSource is null || _dragSource == entry) return;
        // dragover fires continuously, so an unchanged target must not repaint each time.
        if (_dragOverEntry == entry) return;
        _dragOverEntry = entry;
        StateHasChanged();
    }

    /// <summary>
    /// Only leaving the currently hovered row clears the indicator.
    /// </summary>
    private void HandleDragLeave(string entry)
    {
        // A leave from a row other than the hovered one arrives after the next row's dragover, and
        // clearing on it would hide the new line.
        if (_dragOverEntry != entry) return;
        _dragOverEntry = null;
        StateHasChanged();
    }

    /// <summary>
    /// Drag state is cleared before any await, so a slow page callback cannot leave a stale line or
    /// source behind.
    /// </summary>
    private async Task HandleDropAsync(string target)
    {
        var source = _dragSource;
        _dragSource = null;
        _dragOverEntry = null;
        // Dropping onto the source row, or a drop with no drag begun here, does nothing.
        if (source is null || source == target) return;
        if (Covered)
        {
            // Under a covered folder every row is ordered, so the whole level's new order is sent
            // for the folder; otherwise only the pair is sent.
            var ordered = PlanOrdering.Move(LevelEntries(), source, target);
            await OnReorderChildren.InvokeAsync((PlanTreeOrder.FolderEntry(Root), ordered));
            return;
        }
        await OnReorder.InvokeAsync((source, target));
    }

    /// <summary>
    /// The entries of this level's rows in display order.
    /// </summary>
    private List<string> LevelEntries() => PlanTreeOrder.DisplayNodes(Root, Selected)
        .Select(PlanTreeOrder.EntryFor)
        .OfType<string>()
        .ToList();

    /// <summary>
    /// The drop line for a row: shown only on the hovered, ordered row while a drag is live.
    /// </summary>
    private DropPosition DropLine(string entry)
    {
        // Recomputes the level list each call, once per hovered row per render.
        if (_dragSource is null || _dragOverEntry != entry) return DropPosition.None;
        // Unordered rows have no place in the plan's order, so they take no drop.
        if (!IsOrdered(entry)) return DropPosition.None;
        var entries = LevelEntries();
        // Whether the line sits above or below depends on the source index relative to the target.
        return DropPositions.Between(entries.IndexOf(_dragSource), entries.IndexOf(entry));
    }
}
