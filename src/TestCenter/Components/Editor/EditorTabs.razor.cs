using System.Collections.Generic;
using BridaVan.TestCenter.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// VS Code-style tab strip for the file editor. The host owns the open tabs and the active tab; this
/// component just renders them and emits intents back. Tabs show their icons via
/// <see cref="NodeIcons"/>. Rendered as a horizontally scrolling row so any number of tabs fits.
/// </summary>
public partial class EditorTabs : ComponentBase
{
    private readonly LoopHandlers _loop = new();

    /// <summary>Files to show as tabs, in display order.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<File> Tabs { get; set; } = Array.Empty<File>();

    /// <summary>Path of the active tab; binds so the host can navigate when the user picks a tab.</summary>
    [Parameter] public string? ActivePath { get; set; }
    [Parameter] public EventCallback<string> ActivePathChanged { get; set; }

    /// <summary>A tab's X / "Close" menu item was used for that file.</summary>
    [Parameter] public EventCallback<string> OnClose { get; set; }

    /// <summary>Context menu "Close others" — close every tab except the given file.</summary>
    [Parameter] public EventCallback<string> OnCloseOthers { get; set; }

    /// <summary>Context menu "Close to the right" — close tabs after the given file (in tab order).</summary>
    [Parameter] public EventCallback<string> OnCloseToTheRight { get; set; }

    /// <summary>Context menu "Close all" — close every tab.</summary>
    [Parameter] public EventCallback OnCloseAll { get; set; }

    /// <summary>
    /// Only forwards the pick; ActivePath changes only when the host passes it back.
    /// </summary>
    private async Task HandleChangeAsync(string? value)
    {
        // A null tab value is dropped, so the host only ever receives a real path.
        if (value is null) return;
        await ActivePathChanged.InvokeAsync(value);
    }

    // The X is a <span role="button"> nested inside the tab trigger <button>. The per-tab closures
    // come from a stable LoopHandlers.

    private Task CloseTabAsync(string path) => OnClose.InvokeAsync(path);

    /// <summary>
    /// A span with role="button" has no built-in keyboard activation, so Enter and Space are mapped
    /// to close here; other keys do nothing.
    /// </summary>
    private Task CloseTabOnKeyAsync(string path, KeyboardEventArgs e) =>
        e.Key is "Enter" or " " ? OnClose.InvokeAsync(path) : Task.CompletedTask;

    private Task CloseOthersAsync(string path) => OnCloseOthers.InvokeAsync(path);

    private Task CloseToTheRightAsync(string path) => OnCloseToTheRight.InvokeAsync(path);

    /// <summary>
    /// Takes no path: every tab closes, whichever one was right-clicked.
    /// </summary>
    private Task CloseAllAsync() => OnCloseAll.InvokeAsync();
}
