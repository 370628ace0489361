using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>A small heading inside a <see cref="ContextMenu"/> over the items that follow, e.g. "Export".</summary>
public class ContextMenuLabel : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-context-menu__label");
        builder.AddAttribute(2, "role", "presentation");
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
