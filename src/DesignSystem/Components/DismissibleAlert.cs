using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A dismissible <see cref="BbAlert"/>: the alert plus a trailing close (X) button. The caller
/// owns the show/hide state: it decides whether to render the alert and handles
/// <see cref="OnDismiss"/> to hide it (and to clear any cross-page state, e.g. sessionStorage)
/// when the user clicks X.
/// </summary>
public class DismissibleAlert : ComponentBase
{
    /// <summary>The alert body. Required.</summary>
    [Parameter, EditorRequired] public RenderFragment ChildContent { get; set; } = default!;

    /// <summary>Fires when the user dismisses the alert (clicks X).</summary>
    [Parameter] public EventCallback OnDismiss { get; set; }

    /// <summary>Optional extra classes forwarded to the underlying <see cref="BbAlert"/>.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Extra attributes spread onto the underlying <see cref="BbAlert"/> root element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>The alert variant (see <see cref="AlertVariant"/>).</summary>
    [Parameter] public AlertVariant Variant { get; set; } = AlertVariant.Info;

    /// <summary>Accessible label for the close button. Overridable for other languages.</summary>
    [Parameter] public string DismissLabel { get; set; } = "Dismiss";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", Variant);
        builder.AddComponentParameter(2, "Class", Class);
        // Spread attributes go onto BbAlert, whose handling decides where they land and whether
        // they override Variant or Class.
        builder.AddMultipleAttributes(3, AdditionalAttributes);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(5);
            // Body and close button go inside the alert description so they share the alert's
            // padding and tone.
            alert.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildDescription);
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The alert body beside its close button.</summary>
    private void BuildDescription(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        // items-start keeps the close button pinned to the first line when the body wraps to
        // several lines.
        builder.AddAttribute(8, "class", "flex items-start gap-1.5");

        builder.OpenElement(9, "div");
        // min-w-0 lets long body text wrap or shrink inside the flex row instead of pushing the
        // close button out of the alert.
        builder.AddAttribute(10, "class", "flex-1 min-w-0");
        builder.AddContent(11, ChildContent);
        builder.CloseElement();

        // This whitespace mirrors markup spacing between the body and the button; removing it may
        // change inline spacing.
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenComponent<BbButton>(13);
        builder.AddComponentParameter(14, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(15, "Size", ButtonSize.IconSmall);
        builder.AddComponentParameter(16, "Class", "shrink-0");
        // The same label is the hover tooltip and the accessible name, since the button shows only
        // an icon.
        builder.AddComponentParameter(17, "title", DismissLabel);
        builder.AddComponentParameter(18, "AriaLabel", DismissLabel);
        // Clicking only invokes OnDismiss; this component never hides itself, so a caller that
        // ignores the event leaves the alert visible.
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(21);
            button.AddComponentParameter(22, "Name", "x");
            button.AddComponentParameter(23, "Size", 12);
            button.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
