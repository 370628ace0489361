using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.ConversationLog;

public partial class Narration : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public NarrationItem Item { get; set; } = null!;

    private bool _long;

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter set. A text of 221 characters or more gets the long
        // modifier.
        _long = Item.Text.Length > 220;
    }

    /// <summary>
    /// Sequence numbers are fixed per branch rather than per segment, as in Razor-generated loops.
    /// AddContent encodes the text, and segment types not matched here render nothing.
    /// </summary>
    private RenderFragment RenderSegments() => __builder =>
    {
        foreach (var seg in NarrationFormatter.Wrap(Item.Text))
        {
            switch (seg)
            {
                case NarrationFormatter.PlainSegment p:
                    __builder.AddContent(0, p.Text);
                    break;
                case NarrationFormatter.CodeSegment c:
                    __builder.OpenElement(1, "code");
                    __builder.AddAttribute(2, "class", "cl-narr__code");
                    __builder.AddContent(3, c.Text);
                    __builder.CloseElement();
                    break;
            }
        }
    };
}
