using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A grid of <see cref="Tile"/> siblings.
/// </summary>
public class TileGrid : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public TileWidth MinWidth { get; set; } = TileWidth.Wide;
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";

    /// <summary>
    /// Only Narrow adds a modifier; every other TileWidth uses the base grid.
    /// </summary>
    private string CssClass => $"bridavan-tile-grid{(MinWidth == TileWidth.Narrow ? " is-narrow" : "")}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        // role group with aria-label gives the tiles an accessible name as a set.
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}
