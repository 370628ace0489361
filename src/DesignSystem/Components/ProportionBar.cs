using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// How a whole splits into statuses: one bar, each <see cref="BarSegment"/> a width by its share
/// of the total count in its tone's color, and a legend of the segment labels under it.
/// </summary>
public class ProportionBar : ComponentBase
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Parameter, EditorRequired] public IReadOnlyList<BarSegment> Segments { get; set; } = [];
    /// <summary>A thinner bar, for rows.</summary>
    [Parameter] public bool Slim { get; set; }
    [Parameter] public bool ShowLegend { get; set; } = true;
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var total = Segments.Sum(s => s.Count);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-proportion" + (Slim ? " is-slim" : ""));
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-proportion__bar");
        builder.AddAttribute(5, "role", "img");
        builder.AddAttribute(6, "aria-label", string.Join(", ", Segments.Select(s => s.Label)));
        // A segment of no count, or a bar of no total, draws nothing.
        foreach (var segment in Segments.Where(s => s.Count > 0 && total > 0))
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "bridavan-proportion__segment " + StatusTones.CssClass(segment.Tone));
            builder.AddAttribute(9, "style", "width:" + (segment.Count * 100.0 / total).ToString("0.##", Invariant) + "%");
            builder.AddAttribute(10, "title", segment.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (ShowLegend)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "bridavan-proportion__legend");
            foreach (var segment in Segments)
            {
                builder.OpenComponent<StatusMarker>(13);
                builder.AddComponentParameter(14, "Tone", segment.Tone);
                builder.AddComponentParameter(15, "Label", segment.Label);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
