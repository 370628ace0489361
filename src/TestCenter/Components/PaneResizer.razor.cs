using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Drag handle between two panes, plus double-click-to-reset.
/// </summary>
public class PaneResizer : ComponentBase
{
    [Inject] IJSRuntime JS { get; set; } = default!;

    ElementReference _handle;
    bool _installed;

    /// <summary>
    /// The direction we installed under. A change of <see cref="Invert"/> installs the handle again.
    /// </summary>
    bool _installedInvert;

    /// <summary>Key the chosen width is stored under.</summary>
    [Parameter, EditorRequired] public string StorageKey { get; set; } = "";

    [Parameter] public int Min { get; set; } = 200;
    [Parameter] public int Max { get; set; } = 600;

    /// <summary>
    /// Reverses the drag direction, for a handle that sits on the other side of its pane.
    /// </summary>
    [Parameter] public bool Invert { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-pane-resizer");
        builder.AddAttribute(2, "role", "separator");
        builder.AddAttribute(3, "aria-orientation", "vertical");
        builder.AddAttribute(4, "title", "Drag to resize · double-click to reset");
        // The script needs this element reference to attach its drag and double-click handlers.
        builder.AddElementReferenceCapture(5, element => _handle = element);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script runs once, and again only when Invert changes. A change to Min, Max or
        // StorageKey alone does not re-install it.
        if (_installed && _installedInvert == Invert)
        {
            return;
        }
        // The flags are set before the awaited call, so a render that overlaps the call cannot
        // install the handle a second time.
        _installed = true;
        _installedInvert = Invert;
        try
        {
            // _handle is filled by the reference capture during render, so it is only valid here,
            // after rendering. Min and Max are passed as pixel-style bounds: 200 and 600 by
            // default.
            await JS.InvokeVoidAsync("panelResize.install", _handle, StorageKey, Min, Max, Invert);
        }
        catch (Exception ex) when (Shared.Boundary.Tolerates(ex))
        {
            // The circuit or the component went away between finishing this render and running the
            // script. Nothing to wire; the resizer just never armed.
        }
    }
}
