using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaVan.Operations.Run.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The first-test checklist's progress ring: one arc segment per step around a shared track.
/// A done step lights up in <c>primary</c>, one still waiting stays on <c>border</c>;
/// the centre shows the done count out of the total.
/// </summary>
public class GettingStartedRing : ComponentBase
{
    /// <summary>
    /// With a stroke width of 5, the outer edge reaches 19 + 2.5 = 21.5, inside the 24-unit
    /// half-width of the 48×48 viewBox.
    /// </summary>
    private const double Radius = 19.0;

    /// <summary>
    /// Gap between two adjacent segments, measured along the circumference.
    /// </summary>
    private const double GapLength = 5.0;

    /// <summary>
    /// About 119.38 for radius 19.
    /// </summary>
    private const double Circumference = 2 * Math.PI * Radius;

    private int Total => Done.Count;

    private int DoneCount => Done.Count(d => d);

    /// <summary>
    /// Math.Max guards the division when Done is empty. No circles are drawn then anyway, but the
    /// value stays finite.
    /// </summary>
    private double SegmentLength => Circumference / Math.Max(Total, 1);

    /// <summary>
    /// The dash is one segment minus the gap, and the space is the rest of the circle, so dash +
    /// space equals the circumference and each circle draws exactly one arc. For example, with 4
    /// steps the segment is 29.85, giving "24.85 94.53". The invariant culture keeps a '.' decimal
    /// separator, which SVG requires.
    /// </summary>
    private string Dash => $"{(SegmentLength - GapLength).ToString("0.##", CultureInfo.InvariantCulture)} {(Circumference - SegmentLength + GapLength).ToString("0.##", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A negative offset moves the arc forward along the path. Segment i then spans i·seg + 2.5 to
    /// (i+1)·seg − 2.5, centring the 5-unit gap on each boundary. For example, with 4 steps, index
    /// 1 gives -32.35.
    /// </summary>
    private string Offset(int index) => ((-index * SegmentLength) - GapLength / 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// One entry per segment; <c>true</c> once that step is done.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<bool> Done { get; set; } = Array.Empty<bool>();

    /// <summary>
    /// Rendered square edge length in px.
    /// </summary>
    [Parameter]
    public int Size { get; set; } = 48;

    /// <summary>
    /// Stacks one full circle per step, each dashed to show only its own arc, then writes the
    /// done/total count in the centre.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // Only the rendered size changes. The fixed viewBox scales all the geometry below.
        builder.AddAttribute(1, "width", Size);
        builder.AddAttribute(2, "height", Size);
        builder.AddAttribute(3, "viewBox", "0 0 48 48");
        builder.AddAttribute(4, "role", "img");
        builder.AddAttribute(5, "aria-label", $"{DoneCount} of {Total} steps done");
        builder.AddAttribute(6, "class", "shrink-0");

        builder.OpenElement(7, "g");
        // SVG circles start their stroke at 3 o'clock. Rotating by -90° about the centre makes
        // segment 0 begin at 12 o'clock and run clockwise.
        builder.AddAttribute(8, "transform", "rotate(-90 24 24)");
        for (var i = 0; i < Total; i++)
        {
            builder.OpenElement(9, "circle");
            builder.AddAttribute(10, "cx", "24");
            builder.AddAttribute(11, "cy", "24");
            builder.AddAttribute(12, "r", Radius);
            builder.AddAttribute(13, "fill", "none");
            builder.AddAttribute(14, "stroke-width", "5");
            builder.AddAttribute(15, "stroke-linecap", "round");
            // Indexes Done directly, so it relies on the loop bound being Done.Count.
            builder.AddAttribute(16, "stroke", Done[i] ? "var(--primary)" : "var(--border)");
            builder.AddAttribute(17, "stroke-dasharray", Dash);
            builder.AddAttribute(18, "stroke-dashoffset", Offset(i));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "text");
        builder.AddAttribute(21, "x", "24");
        builder.AddAttribute(22, "y", "24");
        builder.AddAttribute(23, "text-anchor", "middle");
        builder.AddAttribute(24, "dominant-baseline", "central");
        builder.AddAttribute(25, "font-size", "12");
        builder.AddAttribute(26, "font-weight", "600");
        builder.AddAttribute(27, "fill", "currentColor");
        builder.AddContent(28, DoneCount);
        builder.AddContent(29, "/");
        builder.AddContent(30, Total);
        builder.CloseElement();

        builder.CloseElement();
    }
}
