using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Always renders a warning alert around its content; unlike InlineError, it has no empty case to
/// hide itself.
/// </summary>
public class InlineWarning : ComponentBase
{
    [Parameter, EditorRequired]
    public RenderFragment? ChildContent { get; set; }

    // "mt-6" etc.
    [Parameter]
    public string Class { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", AlertVariant.Warning);
        // Class is applied to the alert itself, for spacing such as margins.
        builder.AddComponentParameter(2, "Class", Class);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(4);
            alert.AddAttribute(5, "ChildContent", (RenderFragment)(description =>
            {
                description.AddContent(6, ChildContent);
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
