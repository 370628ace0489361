namespace BridaVan.Operations.Run.Components.Runs;

using BridaVan.Operations.Run.Services.Runs;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Asks before a run is stopped, or before a queued run is taken out of the queue.
/// </summary>
public class CancelRunDialog : ComponentBase
{
    [Parameter]
    public Run? Run { get; set; }

    [Parameter]
    public EventCallback OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnDismiss { get; set; }

    private ElementReference _panel;
    private Run? _focusedFor;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var run = Run;
        // Nothing renders without a run or once it has ended, so the dialog closes itself when the
        // run finishes.
        if (run is null || run.IsEnded) return;

        // Only a pending run counts as queued; any other unended status is treated as running and
        // worded as a stop.
        var queued = run.Status == RunStatus.Pending;
        var icon = queued ? "x" : "square";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "alertdialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "cancel-run-title");
        builder.AddAttribute(5, "aria-describedby", "cancel-run-description");
        // The key handler sits on the overlay so Escape dismisses from any focused element inside
        // it.
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

        // Focus guards: tabbing off either edge brings focus back to the panel.
        builder.OpenElement(7, "div");
        // The guard is reachable by Tab but only sends focus on to the panel, keeping focus inside
        // the dialog at this edge.
        builder.AddAttribute(8, "tabindex", "0");
        builder.AddAttribute(9, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusPanelAsync));
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "w-full max-w-sm mx-4 rounded-lg border bg-card shadow-xl p-5 outline-none");
        // The panel has tabindex -1 so it can take focus from code without becoming a tab stop of
        // its own.
        builder.AddAttribute(13, "tabindex", "-1");
        builder.AddElementReferenceCapture(14, value => _panel = value);

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex items-start gap-3 mb-4");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "inline-flex h-9 w-9 items-center justify-center rounded-md bg-destructive/10 text-destructive shrink-0");
        builder.OpenComponent<LucideIcon>(19);
        builder.AddComponentParameter(20, "Name", icon);
        builder.AddComponentParameter(21, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "min-w-0");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "id", "cancel-run-title");
        builder.AddAttribute(27, "class", "text-sm font-semibold mb-1 break-words");
        builder.AddContent(28, queued ? "Cancel queued run" : "Stop run");
        builder.AddContent(29, " ");
        // The run name follows the verb, for example "Stop run" then a space, the name and "?".
        builder.AddContent(30, RunDisplay.Name(run));
        builder.AddContent(31, "?");
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "id", "cancel-run-description");
        builder.AddAttribute(35, "class", "text-xs text-muted-foreground leading-relaxed");
        if (queued)
        {
            builder.AddContent(36, "It leaves the queue and never starts.");
        }
        else
        {
            builder.AddContent(37, "The agent is interrupted, and the tests it has not finished are not run. "
                + "What it did so far stays in the run's history.");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "flex items-center justify-end gap-2");

        builder.OpenComponent<BbButton>(41);
        builder.AddComponentParameter(42, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(43, "Size", ButtonSize.Small);
        builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        // Cancelling leaves the run untouched; the wording follows whether it is queued or
        // running.
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(content =>
            content.AddContent(46, queued ? "Keep in queue" : "Keep running")));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(48);
        builder.AddComponentParameter(49, "Variant", ButtonVariant.Destructive);
        builder.AddComponentParameter(50, "Size", ButtonSize.Small);
        builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(53);
            content.AddComponentParameter(54, "Name", icon);
            content.AddComponentParameter(55, "Size", 13);
            content.AddComponentParameter(56, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddContent(58, queued ? "Cancel run" : "Stop run");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // The closing guard mirrors the opening one so tabbing past the last button also wraps
        // back to the panel.
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "tabindex", "0");
        builder.AddAttribute(62, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusPanelAsync));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus moves only once for each new run instance; later renders for the same run leave it
        // where the user put it, and a null or ended run just resets the marker.
        if (Run is null || Run.IsEnded || ReferenceEquals(Run, _focusedFor))
        {
            _focusedFor = Run;
            return;
        }

        // The marker is set before awaiting so a render during the focus call does not focus
        // again.
        _focusedFor = Run;
        await FocusPanelAsync();
    }

    private async Task FocusPanelAsync() => await _panel.FocusAsync();

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Escape acts like the keep button and never confirms.
        if (e.Key == "Escape") await OnDismiss.InvokeAsync();
    }
}
