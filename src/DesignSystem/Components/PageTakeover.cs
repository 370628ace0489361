using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A flow that starts from a page (a setup, a pick, a video) takes over the page area while
/// <see cref="Open"/>, never a modal: its content, usually a <see cref="FullPageEditor"/>, covers
/// the page and nothing renders while closed. <see cref="InPlace"/> fills the place it stands in
/// instead, for embedding next to a header.
/// </summary>
public class PageTakeover : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public bool InPlace { get; set; }
    /// <summary>Names the flow for assistive technology.</summary>
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Open)
        {
            return;
        }
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-takeover" + (InPlace ? " is-in-place" : ""));
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}
