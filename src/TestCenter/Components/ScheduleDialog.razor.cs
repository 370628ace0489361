using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// The ?? scheduled-runs dialog — owns only the open plumbing (Close/OnAfterRender focus);
/// the schedules themselves are <see cref="ScheduleEditor"/>'s.
/// </summary>
public class ScheduleDialog : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public Domain.File TargetFile { get; set; } = null!;
    [Parameter] public bool TargetIsPlan { get; set; }

    // Focus the overlay once per open cycle on the next render after it mounts (renders aren't
    // idempotent, so OnAfterRenderAsync alone would re-steal focus on later streaming renders) —
    // makes Esc reliable the instant the dialog opens, no click-into-dialog first.
    private ElementReference _overlay;
    private bool _overlayFocused;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed nothing is rendered, so the overlay and its captured reference are gone
        // until the next open.
        if (!Open) return;

        // Backdrop: click or Esc closes.
        builder.OpenElement(0, "div");
        // Sequence numbers are fixed literals that the diff uses to match frames across renders.
        // Keep each one unique and unchanged when editing.
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        // tabindex -1 lets code focus the overlay so its keydown sees Esc, while keeping it out of
        // the Tab order.
        builder.AddAttribute(4, "tabindex", "-1");
        // Any click that reaches the backdrop closes the dialog; the panel below stops its own
        // clicks from getting here.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
        {
            if (e.Key == "Escape") await CloseAsync();
        }));
        builder.AddElementReferenceCapture(7, element => _overlay = element);

        // Panel: clicks inside don't reach the backdrop.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "w-full max-w-xl mx-4 rounded-lg border bg-card shadow-xl max-h-[85vh] overflow-auto");
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "px-5 py-3 border-b flex items-center gap-2");
        builder.OpenComponent<LucideIcon>(13);
        builder.AddComponentParameter(14, "Name", "alarm-clock");
        builder.AddComponentParameter(15, "Size", 16);
        builder.AddComponentParameter(16, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(17, "<h2 class=\"text-base font-semibold\">Scheduled runs</h2>");
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "px-5 py-4");
        builder.OpenComponent<ScheduleEditor>(20);
        builder.AddComponentParameter(21, "TargetFile", TargetFile);
        builder.AddComponentParameter(22, "TargetIsPlan", TargetIsPlan);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "footer");
        builder.AddAttribute(24, "class", "flex items-center justify-between gap-2 px-5 py-3 border-t");
        builder.AddMarkupContent(25, "<span class=\"text-[11px] text-muted-foreground\">\n                    Add as many schedules as you need — each is saved right away.\n                </span>");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "flex items-center gap-2");

        builder.OpenComponent<BbButton>(28);
        builder.AddComponentParameter(29, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(30, "Size", ButtonSize.Default);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        // A nested render fragment has its own sequence numbering, so 0 doesn't clash with the
        // outer numbers.
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Close")));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(33);
        builder.AddComponentParameter(34, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(35, "Size", ButtonSize.Default);
        // Done and Close both only close, since this dialog holds no pending edits to commit.
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Done")));
        builder.CloseComponent();

        builder.CloseElement(); // buttons
        builder.CloseElement(); // footer
        builder.CloseElement(); // panel
        builder.CloseElement(); // backdrop
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The reference is valid only after the overlay has rendered, which is why focusing
        // happens here rather than while building.
        if (Open && !_overlayFocused)
        {
            _overlayFocused = true;
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            // Reset on close so the next open focuses again.
            _overlayFocused = false;
        }
    }

    /// <summary>
    /// The dialog never sets Open itself; the parent that binds the value hides it.
    /// </summary>
    private async Task CloseAsync() => await OpenChanged.InvokeAsync(false);
}
