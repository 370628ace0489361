using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// One line of a short list inside a <see cref="Tile"/>: a leading mark, the name with a detail or
/// an error under it, and a trailing action or state.
/// </summary>
public class TileRow : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    /// <summary>A quiet line under the name, e.g. "Waiting for a free agent".</summary>
    [Parameter] public string? Detail { get; set; }
    /// <summary>What went wrong, shown under the name in the fail tone instead of the detail.</summary>
    [Parameter] public string? Error { get; set; }
    [Parameter] public RenderFragment? Leading { get; set; }
    [Parameter] public RenderFragment? Trailing { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-tile-row");
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        if (Leading is not null)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "bridavan-tile-row__leading");
            builder.AddContent(5, Leading);
            builder.CloseElement();
        }
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "bridavan-tile-row__text");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "bridavan-tile-row__label");
        builder.AddAttribute(10, "title", Label);
        builder.AddContent(11, Label);
        builder.CloseElement();
        var line = string.IsNullOrEmpty(Error) ? Detail : Error;
        if (!string.IsNullOrEmpty(line))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", string.IsNullOrEmpty(Error)
                ? "bridavan-tile-row__detail"
                : "bridavan-tile-row__detail " + StatusTones.TextClass(StatusTone.Fail));
            builder.AddContent(14, line);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (Trailing is not null)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "bridavan-tile-row__trailing");
            builder.AddContent(17, Trailing);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
