using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>A rule between groups of <see cref="ContextMenuItem"/>s.</summary>
public class ContextMenuSeparator : ComponentBase
{
    /// <summary>
    /// This is fixed markup with no parameters; role="separator" exposes the rule to assistive
    /// technology.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddMarkupContent(0, "<div class=\"bridavan-context-menu__separator\" role=\"separator\"></div>");
}
