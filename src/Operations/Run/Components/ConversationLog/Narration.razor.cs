using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders one narration line, setting inline code apart from plain text.
/// </summary>
public class Narration : ComponentBase
{
    private bool _long;

    [Parameter, EditorRequired]
    public NarrationItem Item { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Text over 220 characters gets the long modifier class. Recomputed on every parameter
        // set, so a replaced Item re-evaluates it.
        _long = Item.Text.Length > 220;
    }

    /// <summary>
    /// Plain and code segments share sequence numbers inside the loop. Each iteration repeats the
    /// same frame shape, which the builder accepts.
    /// </summary>
    private RenderFragment RenderSegments() => builder =>
    {
        foreach (var segment in NarrationFormatter.Wrap(Item.Text))
        {
            switch (segment)
            {
                case NarrationFormatter.PlainSegment plain:
                    builder.AddContent(0, plain.Text);
                    break;
                case NarrationFormatter.CodeSegment code:
                    builder.OpenElement(1, "code");
                    builder.AddAttribute(2, "class", "cl-narr__code");
                    builder.AddContent(3, code.Text);
                    builder.CloseElement();
                    break;
            }
        }
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cl-narr " + (_long ? "cl-narr--long" : ""));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cl-narr__body");

        // Predicted narration is wrapped in an em so that it reads as tentative.
        if (Item.Predicted)
        {
            builder.OpenElement(4, "em");
            builder.AddAttribute(5, "class", "cl-narr__predicted");
            builder.AddContent(6, RenderSegments());
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(7, RenderSegments());
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
