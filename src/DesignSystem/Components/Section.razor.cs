using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A titled content SECTION with optional title, description and right-aligned actions. `Section`
/// puts ONE header row (title + description + actions) above projected content, so consumers stop
/// re-deriving the same heading markup per page and cannot drift from the app's heading/spacing
/// tokens. The header row is left out when there is neither a title nor actions.
///
/// Namespaced `BridaVan.DesignSystem.Components` (not `.Page`) because it is a generic CONTENT wrapper
/// with no page-level layout opinion, so it also works inside `BbCard` or anywhere else.
/// </summary>
public class Section : ComponentBase
{
    // Heading id is an opaque per-section instance identifier used only to wire `aria-labelledby` from the
    // `<section>` to its `<h2>`. The full 32 hex chars buy nothing here, do not need to round-trip, and
    // 8 are comfortably unique for DOM ids across the live tree, so truncate the GUID to 8 hex chars.
    private readonly string _headingId = "section-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The section heading, rendered as an `h2`. Omit for a heading-less section (actions-only).</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>A muted description rendered under the title in the left header column.</summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>The body content below the header row.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Right-aligned header actions (buttons, dropdown etc.).</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>Extra classes on the `<section>` for positioning/composition.</summary>
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        // When Class is null this leaves a trailing space, which browsers ignore in a class list.
        builder.AddAttribute(1, "class", "bridavan-section " + Class);
        // aria-labelledby is always emitted, but the id exists only when a title renders, so a
        // title-less section points at no element.
        builder.AddAttribute(2, "aria-labelledby", _headingId);

        // An empty title counts as no title, so Title = "" gives no h2 and, without actions, no
        // header row at all.
        var hasTitle = !string.IsNullOrEmpty(Title);
        if (hasTitle || Actions is not null)
        {
            builder.OpenElement(3, "header");
            builder.AddAttribute(4, "class", "bridavan-section__header");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bridavan-section__text");
            // Title and description share the left column; an actions-only header still emits this
            // empty div so the actions stay right-aligned.
            if (hasTitle)
            {
                builder.OpenElement(7, "h2");
                builder.AddAttribute(8, "id", _headingId);
                builder.AddAttribute(9, "class", "bridavan-section__title");
                builder.AddContent(10, Title);
                builder.CloseElement();
            }
            // Description renders only inside the header, so a description with neither title nor
            // actions is not shown.
            if (!string.IsNullOrEmpty(Description))
            {
                builder.OpenElement(11, "p");
                builder.AddAttribute(12, "class", "bridavan-section__description");
                builder.AddContent(13, Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (Actions is not null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "bridavan-section__actions");
                builder.AddContent(16, Actions);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The body wrapper is always emitted, even with null ChildContent, so spacing around the
        // section stays consistent.
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "bridavan-section__body");
        builder.AddContent(19, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
