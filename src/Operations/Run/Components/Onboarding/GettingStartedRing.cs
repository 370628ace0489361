using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Segmented SVG progress ring: one arc per entry in Done, coloured as done or not, with
/// "done/total" in the centre.
/// </summary>
public class GettingStartedRing : ComponentBase
{
    /// <summary>
    /// The radius of 19 plus half the stroke width of 5 reaches 21.5, which keeps the stroke inside
    /// the 48 by 48 viewBox around centre 24.
    /// </summary>
    private const double Radius = 19;
    /// <summary>
    /// The gap left between neighbouring arcs, in viewBox units. Half of it is shifted to each side
    /// of a segment boundary by Offset.
    /// </summary>
    private const double GapLength = 5;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // Width and height scale the drawing. The viewBox stays fixed at 48, so every geometric
        // value below is in viewBox units, not pixels.
        __builder.AddAttribute(1, "width", Size);
        __builder.AddAttribute(2, "height", Size);
        __builder.AddAttribute(3, "viewBox", "0 0 48 48");
        __builder.AddAttribute(4, "role", "img");
        __builder.AddAttribute(5, "aria-label", $"{DoneCount} of {Total} steps done");
        __builder.AddAttribute(6, "class", "shrink-0");
        __builder.OpenElement(7, "g");
        // Without this rotation, dashes start at the 3 o'clock position. Rotating by -90 degrees
        // makes the first segment start at 12 o'clock and run clockwise.
        __builder.AddAttribute(8, "transform", "rotate(-90 24 24)");
        // Each segment is a full circle whose dash pattern shows only its own arc. An empty Done
        // draws no arcs and the label reads 0/0.
        for (int i = 0; i < Total; i++)
        {
            __builder.OpenElement(9, "circle");
            __builder.AddAttribute(10, "cx", "24");
            __builder.AddAttribute(11, "cy", "24");
            __builder.AddAttribute(12, "r", Radius);
            __builder.AddAttribute(13, "fill", "none");
            __builder.AddAttribute(14, "stroke-width", "5");
            __builder.AddAttribute(15, "stroke-linecap", "round");
            // Done must have at least Total entries. Total is Done.Count, so indexing is always in
            // range.
            __builder.AddAttribute(16, "stroke", Done[i] ? "var(--primary)" : "var(--border)");
            __builder.AddAttribute(17, "stroke-dasharray", Dash);
            __builder.AddAttribute(18, "stroke-dashoffset", Offset(i));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n    ");
        __builder.OpenElement(20, "text");
        __builder.AddAttribute(21, "x", "24");
        __builder.AddAttribute(22, "y", "24");
        __builder.AddAttribute(23, "text-anchor", "middle");
        __builder.AddAttribute(24, "dominant-baseline", "central");
        __builder.AddAttribute(25, "font-size", "12");
        __builder.AddAttribute(26, "font-weight", "600");
        __builder.AddAttribute(27, "fill", "currentColor");
        __builder.AddContent(28, DoneCount);
        __builder.AddContent(29, "/");
        __builder.AddContent(30, Total);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter, EditorRequired] public System.Collections.Generic.IReadOnlyList<bool> Done { get; set; } = [];

    /// <summary>The ring's diameter in pixels.</summary>
    [Parameter] public int Size { get; set; } = 48;

    private int Total => Done.Count;

    private int DoneCount => Done.Count(d => d);

    /// <summary>
    /// With a radius of 19 this is about 119.38.
    /// </summary>
    private static double Circumference => 2 * Math.PI * Radius;

    /// <summary>The arc given to each step, its gap included.</summary>
    private double SegmentLength => Circumference / Math.Max(Total, 1);

    /// <summary>
    /// One visible dash of the segment minus the gap, then a blank long enough to hide the rest of
    /// the circle. With 4 steps: "24.85 94.53", which sums to the circumference so the pattern
    /// never repeats within one turn.
    /// </summary>
    private string Dash
    {
        get
        {
            // Invariant formatting keeps a decimal point in SVG attributes under cultures that use
            // a decimal comma. The "0.##" pattern limits output to two decimals.
            return FormattableString.Invariant($"{SegmentLength - GapLength:0.##} {Circumference - SegmentLength + GapLength:0.##}");
        }
    }

    /// <summary>
    /// Moves segment i forward by i segments, plus half a gap so the gap is centred on each
    /// boundary. With 4 steps, index 1 gives -(29.85) - 2.5 = -32.35, and index 0 gives -2.5.
    /// </summary>
    private string Offset(int index) =>
        FormattableString.Invariant($"{-(index * SegmentLength) - GapLength / 2:0.##}");
}
