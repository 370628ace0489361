using Microsoft.AspNetCore.Components;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// ListDetail — the "list manager" pattern: a list with a detail panel for the selected item.
/// The caller owns the rows and what a row click does; switching to another item while the shown
/// one has unsaved changes (<see cref="IsDirty"/>) waits for the user to discard or keep editing.
/// </summary>
public partial class ListDetail : ComponentBase
{
    /// <summary>
    /// Holds the open action waiting on the unsaved-changes decision; null means no decision is
    /// pending. A later dirty click replaces it.
    /// </summary>
    private EventCallback? _pending;

    /// <summary>The list/table content.</summary>
    [Parameter, EditorRequired] public RenderFragment ChildContent { get; set; } = default!;

    /// <summary>The detail panel content.</summary>
    [Parameter] public RenderFragment? Detail { get; set; }

    /// <summary>Whether the detail panel is open (an item — or a new-item form — is shown).</summary>
    [Parameter] public bool Open { get; set; }

    /// <summary>Dirty probe for the shown item — true means unsaved changes. Read when a different
    /// item is about to open.</summary>
    [Parameter] public Func<bool>? IsDirty { get; set; }

    /// <summary>The shown item's name, for the unsaved-changes dialog copy.</summary>
    [Parameter] public string? DetailName { get; set; }

    /// <summary>Identity of what the panel currently shows (item id, "new"); used for the
    /// repeat-click check in <see cref="OpenAsync"/>.</summary>
    [Parameter] public string? OpenKey { get; set; }

    /// <summary>Extra classes on the host.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The row-click entry point. No-op when the panel is already showing
    /// <paramref name="key"/>; with unsaved changes, keeps <paramref name="open"/> pending
    /// (run on Discard, dropped on Keep editing); otherwise runs <paramref name="open"/>
    /// immediately.</summary>
    public async Task OpenAsync(string key, EventCallback open)
    {
        // Clicking the row that is already shown does nothing, even when it has unsaved changes.
        if (Open && OpenKey == key) return;
        // A missing IsDirty probe counts as clean; a closed panel never asks, since nothing is
        // shown to lose.
        if (Open && (IsDirty?.Invoke() ?? false))
        {
            _pending = open;
            // Re-render so the pending state can be shown; the open action does not run yet.
            StateHasChanged();
            return;
        }
        await open.InvokeAsync();
    }

    private async Task DiscardAndOpenAsync()
    {
        // Clearing before invoking keeps a second Discard, or an exception in the callback, from
        // running the same action again.
        if (_pending is not { } open) return;
        _pending = null;
        await open.InvokeAsync();
    }

    /// <summary>
    /// Dropping the pending action leaves the shown item and its edits as they are.
    /// </summary>
    private void KeepEditing() => _pending = null;
}
