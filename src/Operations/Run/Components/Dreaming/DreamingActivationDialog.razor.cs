using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Dreaming;

/// <summary>
/// Enabling Dreaming lets the app change tests and rules — it is only safe if the consequences are understood and a
/// backup has been made, so turning it on asks for both first.
/// </summary>
public class DreamingActivationDialog : ComponentBase
{
    /// <summary>Whether the user has acknowledged the risks — the enable button is disabled until they have.</summary>
    private bool _ack;

    /// <summary>Whether the dialog was open on the previous render — to reset the acknowledgement on each open.</summary>
    private bool _wasOpen;

    /// <summary>Whether the dialog is shown.</summary>
    [Parameter]
    public bool Open { get; set; }

    /// <summary>Raised when enabled.</summary>
    [Parameter]
    public EventCallback OnActivate { get; set; }

    /// <summary>Raised when cancelled.</summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "Title", "Turn on Dreaming");
        builder.AddComponentParameter(3, "ConfirmText", "Turn on Dreaming");
        // Confirmation is gated on the acknowledgement alone; the dialog has no other check before
        // OnActivate is raised.
        builder.AddComponentParameter(4, "CanConfirm", _ack);
        // OnActivate is wrapped with this component as receiver, so the dialog re-renders after
        // the parent's handler runs.
        builder.AddComponentParameter(5, "OnConfirm", EventCallback.Factory.Create(this, OnActivate));
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(8, "div");
            body.AddAttribute(9, "class", "space-y-3 text-sm leading-relaxed");
            body.AddMarkupContent(10, "<p>Once Dreaming is on, the app can change your tests and rules based on what it learns from past runs — always after you approve each change.</p>");
            body.AddMarkupContent(11, "<p>Over time, as the app you're testing changes, some of those learned edits can turn out to be wrong or steer your tests in the wrong direction. This is called <strong>drift</strong>, and it can build up gradually.</p>");
            body.AddMarkupContent(12, "<p>You approve every change, and each one is an ordinary edit to your project files that you can undo. Even so, before you start we strongly recommend making your own backup of this project first — for example, <strong>copy the whole project folder somewhere safe, or zip it up</strong>.</p>");

            body.OpenElement(13, "div");
            body.AddAttribute(14, "class", "flex items-start gap-2 pt-1");
            body.OpenComponent<BbCheckbox>(15);
            body.AddComponentParameter(16, "Id", "dreaming-ack");
            body.AddComponentParameter(17, "Class", "mt-0.5");
            body.AddComponentParameter(18, "Checked", _ack);
            // Only updates the field. The event callback re-renders the dialog, and that re-render
            // passes the new value to CanConfirm so the confirm button turns on or off.
            body.AddComponentParameter(19, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _ack = value; }));
            body.CloseComponent();
            body.OpenComponent<BbLabel>(20);
            body.AddComponentParameter(21, "For", "dreaming-ack");
            body.AddComponentParameter(22, "Class", "font-normal leading-relaxed");
            body.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, "I understand the risks, and I've backed up my project.")));
            body.CloseComponent();
            body.CloseElement();

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Resets the acknowledgement each time the dialog opens.</summary>
    protected override void OnParametersSet()
    {
        // Clears the checkbox only on a closed-to-open change. A user who cancels and reopens must
        // tick it again, while a re-render with Open still true keeps their tick.
        if (Open && !_wasOpen)
            _ack = false;
        // Recorded on every parameter set, including while closed, so the next open is detected as
        // a new one.
        _wasOpen = Open;
    }
}
