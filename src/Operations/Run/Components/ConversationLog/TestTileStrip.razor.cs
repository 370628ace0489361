using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// A grid of test outcome tiles. Hovering or focusing shows the tile's name in the summary line,
/// and clicking jumps to its act.
/// </summary>
public class TestTileStrip : ComponentBase
{
    /// <summary>
    /// Cached per-tile handlers, one set for clicks and one for hover.
    /// </summary>
    private readonly LoopHandlers _loop = new();
    private readonly LoopHandlers _hover = new();
    private TestTile? _hovered;

    private const int WideTileLimit = 100;
    private const int MediumTileLimit = 300;
    private const int WideTilePx = 32;
    private const int MediumTilePx = 16;
    private const int NarrowTilePx = 10;

    [Parameter, EditorRequired]
    public IReadOnlyList<TestTile> Tiles { get; set; } = System.Array.Empty<TestTile>();

    [Parameter]
    public IReadOnlyList<HeadlineFact> Summary { get; set; } =
        System.Array.Empty<HeadlineFact>();

    [Parameter]
    public EventCallback<TestTile> OnJump { get; set; }

    /// <summary>
    /// Tiles without an ActId do nothing on click; OnJump is not raised.
    /// </summary>
    private Task JumpAsync(TestTile tile) =>
        tile.ActId is { } id ? OnJump.InvokeAsync(tile) : Task.CompletedTask;

    private void Hover(TestTile tile) => _hovered = tile;

    private void ClearHover() => _hovered = null;

    /// <summary>
    /// Larger grids get narrower tiles. For example, 100 tiles give 32px, 101 to 300 give 16px, and
    /// 301 or more give 10px.
    /// </summary>
    private static int TileMinWidth(int count) => count switch
    {
        <= WideTileLimit => WideTilePx,
        <= MediumTileLimit => MediumTilePx,
        _ => NarrowTilePx,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cl-tiles");

        // The summary row also appears with no facts while a tile is hovered, so the hover label
        // has somewhere to go.
        if (Summary.Count > 0 || _hovered != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "cl-tiles__summary");
            builder.OpenElement(4, "span");
            for (var i = 0; i < Summary.Count; i++)
            {
                if (i > 0)
                {
                    builder.AddMarkupContent(5, "<span class=\"cl-toolbar__sep\"> · </span>");
                }
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", Summary[i].Class);
                builder.AddContent(8, Summary[i].Text);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_hovered is { } hovered)
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "cl-tiles__hover");
                builder.AddContent(11, hovered.Name);
                builder.AddMarkupContent(12, " · ");
                builder.AddContent(13, TestOutcomeDisplay.ConvoLabel(hovered.Outcome));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "cl-tiles__grid");
        builder.AddAttribute(16, "style", "--cl-tile-min: " + TileMinWidth(Tiles.Count) + "px");
        // Leaving the grid, or focus moving out, clears the hover label.
        builder.AddAttribute(17, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, ClearHover));
        builder.AddAttribute(18, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, ClearHover));
        foreach (var tile in Tiles)
        {
            // Tiles without an act leave the tab order and are marked aria-disabled. They are
            // still buttons, so the click still fires and JumpAsync ignores it.
            var disabled = !tile.ActId.HasValue;
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "cl-tile cl-tile--" + TestOutcomeDisplay.ConvoWire(tile.Outcome));
            builder.AddAttribute(22, "aria-label", tile.Name + ": " + TestOutcomeDisplay.ConvoLabel(tile.Outcome));
            builder.AddAttribute(23, "aria-disabled", disabled ? "true" : "false");
            builder.AddAttribute(24, "tabindex", disabled ? "-1" : "0");
            builder.AddAttribute(25, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, _hover.For<TestTile>(tile, Hover)));
            builder.AddAttribute(26, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, _hover.For<TestTile>(tile, Hover)));
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestTile>(tile, JumpAsync)));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
