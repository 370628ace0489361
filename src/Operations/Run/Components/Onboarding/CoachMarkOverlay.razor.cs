using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// A coach mark: a ring around the thing being pointed at, and a small bubble that explains it, with an
/// arrow towards it.
///
/// <para>
/// Without <see cref="ClickThrough"/> a backdrop covers the whole page. With it, the page is covered only
/// around the spotlight, so the thing being pointed at stays clickable.
/// </para>
/// </summary>
public class CoachMarkOverlay : ComponentBase
{
    /// <summary>Where to point.</summary>
    [Parameter]
    public CoachMarkTarget? Target { get; set; }

    /// <summary>
    /// The id of the element that labels the bubble.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string LabelId { get; set; } = "";

    /// <summary>
    /// True when the thing being pointed at must stay reachable: the backdrop then blocks only the areas
    /// around the spotlight. Off, the backdrop blocks the whole page.
    /// </summary>
    [Parameter]
    public bool ClickThrough { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var target = Target;
        // With no target, nothing renders at all, not even the backdrop, so the page stays usable.
        if (target is null)
        {
            return;
        }

        if (ClickThrough)
        {
            // Each style covers one region around the spotlight; the gap they leave over the
            // target is what keeps it clickable.
            foreach (var blockerStyle in CoachMark.BlockerStyles(target))
            {
                // The same sequence numbers repeat on each pass of the loop, which the renderer
                // matches by position; adding a key would be needed for it to track individual
                // blockers.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "fixed z-50");
                builder.AddAttribute(2, "style", blockerStyle);
                builder.AddAttribute(3, "aria-hidden", "true");
                builder.CloseElement();
            }
        }
        else
        {
            // One full-page layer takes every click outside the bubble, the target included.
            builder.AddMarkupContent(4, "<div class=\"fixed inset-0 z-50\" aria-hidden=\"true\"></div>");
        }

        // The spotlight ring.
        builder.OpenElement(5, "div");
        // pointer-events-none lets clicks through the ring to the target underneath when
        // ClickThrough is on.
        builder.AddAttribute(6, "class", "fixed z-50 rounded-lg ring-2 ring-primary pointer-events-none transition-all");
        builder.AddAttribute(7, "style", CoachMark.SpotlightStyle(target));
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.CloseElement();

        // The bubble, with its arrow and the caller's content.
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "fixed z-50 w-72 rounded-lg border bg-card p-4 shadow-xl");
        builder.AddAttribute(11, "style", CoachMark.BubbleStyle(target));
        // Labelled by LabelId, so the caller's content must hold an element with that id.
        builder.AddAttribute(12, "role", "dialog");
        builder.AddAttribute(13, "aria-labelledby", LabelId);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "absolute h-3 w-3 rotate-45 border bg-card");
        builder.AddAttribute(16, "style", CoachMark.ArrowStyle(target));
        builder.AddAttribute(17, "aria-hidden", "true");
        builder.CloseElement();

        // Content comes after the arrow so the arrow is drawn first and sits behind the bubble's
        // text.
        builder.AddContent(18, ChildContent);
        builder.CloseElement();
    }
}
