using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A group heading — a text line above a group of items, with an optional
/// Actions slot on the right; a surface adding a toggle chevron passes it
/// through the slot.
/// </summary>
public class GroupHeading : ComponentBase
{
    /// <summary>The heading text; rendered as the label's body. ChildContent wins when both are set.</summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>The heading body, rendered in place of Text.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The right-hand action — a count, a toggle chevron button, whatever the
    /// surface needs. Null renders nothing.
    /// </summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Extra classes the root div renders after its own.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Parameters this component does not declare — forwarded onto the
    /// root div after its class attribute.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", $"bridavan-group-heading {Class}");
        __builder.AddMultipleAttributes(2, AdditionalAttributes);

        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "bridavan-group-heading__text");
        // ChildContent takes precedence; Text renders only when no fragment is given, and a null
        // Text renders nothing.
        if (ChildContent is not null)
        {
            __builder.AddContent(5, ChildContent);
        }
        else
        {
            __builder.AddContent(6, Text);
        }
        __builder.CloseElement();

        // The actions span appears only when a fragment is given, so headings without actions
        // carry no empty wrapper.
        if (Actions is not null)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "bridavan-group-heading__actions");
            __builder.AddContent(9, Actions);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
