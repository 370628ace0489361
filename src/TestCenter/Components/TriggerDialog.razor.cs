using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.TestCenter.Domain;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Triggers for the open file, as a popup: the <see cref="TriggerEditor"/> in an overlay with its
/// own close. Owns no trigger state: each trigger is saved right away, so closing just leaves the
/// file exactly as saved.
/// </summary>
public class TriggerDialog : ComponentBase
{
    private ElementReference _overlay;
    private bool _overlayFocused;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>The file the triggers run on — forwarded to the editor.</summary>
    [Parameter] public Domain.File? TargetFile { get; set; }
    [Parameter] public bool TargetIsPlan { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Open) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "tabindex", "-1");
        // A click on the dimmed backdrop closes the dialog; the panel stops click propagation
        // below, so clicks inside it never get here.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
            new Func<KeyboardEventArgs, Task>(async e =>
            {
                if (e.Key == "Escape") await CloseAsync();
            })));
        builder.AddElementReferenceCapture(7, value => _overlay = value);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "w-full max-w-xl mx-4 rounded-lg border bg-card shadow-xl max-h-[85vh] overflow-auto");
        // Without stopping propagation, any click inside the panel, including on the editor's
        // controls, would bubble up to the overlay and close the dialog.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "px-5 py-3 border-b flex items-center gap-2");
        builder.OpenComponent<LucideIcon>(13);
        builder.AddComponentParameter(14, "Name", "zap");
        builder.AddComponentParameter(15, "Size", 16);
        builder.AddComponentParameter(16, "Class", "text-muted-foreground");
        builder.CloseComponent();
        // The heading carries no id and the overlay sets no aria-labelledby, so screen readers get
        // no dialog name from it.
        builder.AddMarkupContent(18, "<h2 class=\"text-base font-semibold\">Triggers</h2>");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "px-5 py-4");
        // The editor saves each change on its own, so this dialog holds no trigger state to commit
        // or discard.
        builder.OpenComponent<TriggerEditor>(22);
        builder.AddComponentParameter(23, "TargetFile", TargetFile);
        builder.AddComponentParameter(24, "TargetIsPlan", TargetIsPlan);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(26, "footer");
        builder.AddAttribute(27, "class", "flex items-center justify-between gap-2 px-5 py-3 border-t");
        builder.AddMarkupContent(28, "<span class=\"text-[11px] text-muted-foreground\">\n    Add as many triggers as you need — each is saved right away.\n</span>\n");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "flex items-center gap-2");
        builder.OpenComponent<BbButton>(31);
        builder.AddComponentParameter(32, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(33, "Size", ButtonSize.Small);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, "Close")));
        builder.CloseComponent();
        builder.OpenComponent<BbButton>(38);
        builder.AddComponentParameter(39, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(40, "Size", ButtonSize.Small);
        // Done and Close do the same thing because nothing is pending when the dialog closes.
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(43, "Done")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the overlay on open — it carries the Escape handler, so keyboard dismissal
        // must work the moment the popup is up, without the user having to click into it first.
        if (Open && !_overlayFocused)
        {
            _overlayFocused = true;
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            // Cleared on close so the next open focuses the overlay again.
            _overlayFocused = false;
        }
    }

    /// <summary>
    /// Only reports the close through OpenChanged; the dialog hides once the parent sets Open to
    /// false.
    /// </summary>
    private async Task CloseAsync() => await OpenChanged.InvokeAsync(false);
}
