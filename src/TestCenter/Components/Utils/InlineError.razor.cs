using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Renders a destructive alert only when Message has text; null or empty renders nothing, so it can
/// stay in the markup.
/// </summary>
public class InlineError : ComponentBase
{
    [Parameter]
    public string? Message { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!String.IsNullOrEmpty(Message))
        {
            builder.OpenComponent<BbAlert>(0);
            builder.AddComponentParameter(1, "Variant", AlertVariant.Destructive);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(3);
                alert.AddAttribute(4, "ChildContent", (RenderFragment)(description =>
                {
                    description.AddContent(5, Message);
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
