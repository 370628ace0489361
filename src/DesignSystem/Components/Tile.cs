using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// One box of the Dashboard: its name, an optional action at the right of the header, and the
/// content under it.
/// </summary>
public class Tile : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    /// <summary>Beside the title, e.g. a "Manage →" TextLink.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        // A null Class leaves only a trailing space after bridavan-tile.
        builder.AddAttribute(1, "class", $"bridavan-tile {Class}");
        // Captured attributes follow class, so a caller's class attribute replaces this one; pass
        // extra classes through Class instead.
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "bridavan-tile__header");
        builder.OpenElement(5, "h3");
        builder.AddAttribute(6, "class", "bridavan-tile__title");
        builder.AddContent(7, Title);
        builder.CloseElement();
        // Without Actions the header holds only the title, with no empty actions wrapper.
        if (Actions is not null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "bridavan-tile__actions");
            builder.AddContent(10, Actions);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The body is always rendered, even with no ChildContent.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "bridavan-tile__body");
        builder.AddContent(13, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
