namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>Illustrates how the companion's capture image, the phone screen inside it, and the xmin/xmax/ymin/ymax values relate.</summary>
public class CompanionScreenLegend : ComponentBase
{
    // The capture image's aspect ratio (16:9).
    const double CaptureWidth = 16;
    /// <summary>
    /// The frame scales by 420/16 = 26.25 px per capture unit, which gives a height of 9 × 26.25 =
    /// 236.25. The Phone* constants below are derived with the same factor, so changing any of
    /// these values means recomputing them all.
    /// </summary>
    const double CaptureHeight = 9;
    // The sub-region, in capture units.
    const double XMin = 4.8;
    /// <summary>
    /// Each sub-region bound is a capture-unit value that maps to a Phone* pixel edge. For example,
    /// XMin 4.8 × 26.25 + FrameX 150 gives PhoneLeft 276.
    /// </summary>
    const double XMax = 10.88;
    const double YMin = 1.2600000000000002;
    const double YMax = 7.74;

    // The capture image: a 420x236.25 box (16:9).
    const double FrameX = 150;
    const double FrameY = 40;
    const double FrameWidth = 420;
    const double FrameHeight = 236.25;
    const double FrameRight = FrameX + FrameWidth;
    const double FrameBottom = FrameY + FrameHeight;

    // The viewport (phone screen), not 16:9.
    const double PhoneLeft = 276;
    /// <summary>
    /// This is 150 + 10.88 × 26.25 = 435.6.
    /// </summary>
    const double PhoneRight = 435.6;
    /// <summary>
    /// This is 40 + 1.26 × 26.25 = 73.075, matching YMin.
    /// </summary>
    const double PhoneTop = 73.075;
    /// <summary>
    /// This is 40 + 7.74 × 26.25 ≈ 243.175, matching YMax. The trailing digits are floating-point
    /// noise, and Num trims them to at most two decimals.
    /// </summary>
    const double PhoneBottom = 243.17499999999998;

    // Positions of the dimension lines drawn outside the frame.
    const double CaptureWidthY = 18;
    const double CaptureHeightX = 116;
    /// <summary>
    /// This sits 24 px below FrameBottom (276.25) so the line and its label clear the frame.
    /// </summary>
    const double XMinY = 300.25;       // XMin's line, from the frame's left edge to the phone's
    const double XMaxY = 328.25;       // XMax's line, from the frame's left edge to the phone's right edge
    /// <summary>
    /// This lies right of FrameRight (570). The YMaxX line sits 54 px further out so the two
    /// labels, which are drawn at the "start" anchor, don't overlap.
    /// </summary>
    const double YMinX = 594;          // YMin's line, from frame's top edge to phone's top edge
    const double YMaxX = 648;          // YMax's line, from frame's top edge to phone's bottom edge

    const double LabelGap = 6;         // offset of a label from its dimension line
    const double ExtensionOverrun = 6; // how far extension lines reach beyond the dimension line they lead to
    const double ExtensionGap = 3;     // space left between an edge and the extension line leaving it

    /// <summary>
    /// The canvas must enclose the outermost marks. The width is YMaxX 648 plus 60 px of room for
    /// the "ymax" label. The height is XMaxY 328.25 plus 20 px.
    /// </summary>
    const double TotalWidth = 708;
    /// <summary>
    /// Any element placed beyond these bounds is clipped by the svg viewport.
    /// </summary>
    const double TotalHeight = 348.25;   // overall size of the drawing

    static readonly Dimension[] Dimensions =
    [
        new("capture width", FrameX, CaptureWidthY, FrameRight, CaptureWidthY,
            TextX: (FrameX + FrameRight) / 2, TextY: CaptureWidthY, Anchor: "middle"),
        new("capture height", CaptureHeightX, FrameY, CaptureHeightX, FrameBottom,
            TextX: CaptureHeightX - LabelGap, TextY: (FrameY + FrameBottom) / 2, Anchor: "end"),
        new("viewport width", PhoneLeft, PhoneTop + 30, PhoneRight, PhoneTop + 30,
            TextX: (PhoneLeft + PhoneRight) / 2, TextY: PhoneTop + 30, Anchor: "middle"),
        new("viewport height", (PhoneLeft + PhoneRight) / 2, PhoneTop, (PhoneLeft + PhoneRight) / 2, PhoneBottom,
            TextX: (PhoneLeft + PhoneRight) / 2, TextY: 178.125, Anchor: "middle"),
        new("xmin", FrameX, XMinY, PhoneLeft, XMinY, TextX: (FrameX + PhoneLeft) / 2, TextY: XMinY, Anchor: "middle"),
        new("xmax", FrameX, XMaxY, PhoneRight, XMaxY, TextX: (FrameX + PhoneRight) / 2, TextY: XMaxY, Anchor: "middle"),
        new("ymin", YMinX, FrameY, YMinX, PhoneTop, TextX: YMinX + LabelGap, TextY: (FrameY + PhoneTop) / 2, Anchor: "start"),
        new("ymax", YMaxX, FrameY, YMaxX, PhoneBottom, TextX: YMaxX + LabelGap, TextY: (FrameY + PhoneBottom) / 2, Anchor: "start"),
    ];

    // Alignment guides: each starts ExtensionGap away from the edge it extends (so it doesn't
    // touch it) and overruns the dimension line it leads to by ExtensionOverrun.
    static readonly Line[] ExtensionLines =
    [
        // from the frame's top corners up past the capture-width line
        new(FrameX, FrameY - ExtensionGap, FrameX, CaptureWidthY - ExtensionOverrun),
        new(FrameRight, FrameY - ExtensionGap, FrameRight, CaptureWidthY - ExtensionOverrun),
        // from the frame's left corners out past the capture-height line
        new(FrameX - ExtensionGap, FrameY, CaptureHeightX - ExtensionOverrun, FrameY),
        new(FrameX - ExtensionGap, FrameBottom, CaptureHeightX - ExtensionOverrun, FrameBottom),

        // from the bottom edges down past the xmin/xmax lines
        new(FrameX, FrameBottom + ExtensionGap, FrameX, XMaxY + ExtensionOverrun),
        new(PhoneLeft, PhoneBottom + ExtensionGap, PhoneLeft, XMinY + ExtensionOverrun),
        new(PhoneRight, PhoneBottom + ExtensionGap, PhoneRight, XMaxY + ExtensionOverrun),
        // from the right edges out past the ymin/ymax lines
        new(FrameRight + ExtensionGap, FrameY, YMaxX + ExtensionOverrun, FrameY),
        new(PhoneRight + ExtensionGap, PhoneTop, YMinX + ExtensionOverrun, PhoneTop),
        new(PhoneRight + ExtensionGap, PhoneBottom, YMaxX + ExtensionOverrun, PhoneBottom),
    ];

    const string OutlineStyle = "fill: none; stroke: var(--muted-foreground); stroke-width: 1.5";
    const string ExtensionStyle = "stroke: color-mix(in oklab, var(--muted-foreground) 35%, transparent); stroke-width: 1";
    const string DimensionStyle = "stroke: var(--muted-foreground); stroke-width: 1";
    const string TextStyle = "font-family: ui-monospace, monospace; font-size: 12px; fill: var(--foreground)";
    const double CharWidth = 7.3; // rough mono-font advance; just for sizing the opaque background behind each label
    const double LabelPadding = 4;
    const double LabelHeight = 16;     // background height spanning the 12px mono label's ascender+descender

    /// <summary>
    /// The SVG is built by hand, so each OpenElement/AddAttribute keeps a fixed sequence number
    /// tied to its source position. Blazor diffs by these numbers, so they must stay literal
    /// constants. The loops below reuse the same numbers on every iteration, which Blazor allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        __builder.AddAttribute(1, "width", Num(TotalWidth));
        __builder.AddAttribute(2, "height", Num(TotalHeight));
        __builder.AddAttribute(3, "role", "img");
        __builder.AddAttribute(4, "style", "max-width: 100%");
        __builder.AddAttribute(5, "aria-label", "Capture image with the phone screen inside it, and what each value measures");
        __builder.AddAttribute(6, "data-testid", "companion-screen-legend");
        // The arrowhead marker is defined once and referenced by id from both ends of every
        // dimension line. With orient="auto-start-reverse", the start marker is flipped so both
        // arrows point outward from the line.
        __builder.AddMarkupContent(7, "<defs><marker id=\"rcc-legend-arrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"6\" markerHeight=\"6\" orient=\"auto-start-reverse\"><path d=\"M 0 0 L 10 5 L 0 10 z\" style=\"fill: var(--muted-foreground)\"></path></marker></defs>\n\n    ");

        // The capture image (fixed 16:9 box, no internal margin).
        __builder.OpenElement(8, "rect");
        __builder.AddAttribute(9, "x", Num(FrameX));
        __builder.AddAttribute(10, "y", Num(FrameY));
        __builder.AddAttribute(11, "width", Num(FrameWidth));
        __builder.AddAttribute(12, "height", Num(FrameHeight));
        __builder.AddAttribute(13, "style", OutlineStyle);
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n    ");

        // The viewport (phone screen) inside the capture image.
        __builder.OpenElement(15, "rect");
        __builder.AddAttribute(16, "x", Num(PhoneLeft));
        __builder.AddAttribute(17, "y", Num(PhoneTop));
        __builder.AddAttribute(18, "width", Num(PhoneRight - PhoneLeft));
        __builder.AddAttribute(19, "height", Num(PhoneBottom - PhoneTop));
        __builder.AddAttribute(20, "style", OutlineStyle);
        __builder.CloseElement();

        // Alignment guides first (so measurements draw over them).
        foreach (Line line in ExtensionLines)
        {
            __builder.OpenElement(21, "line");
            __builder.AddAttribute(22, "x1", Num(line.X1));
            __builder.AddAttribute(23, "y1", Num(line.Y1));
            __builder.AddAttribute(24, "x2", Num(line.X2));
            __builder.AddAttribute(25, "y2", Num(line.Y2));
            __builder.AddAttribute(26, "style", ExtensionStyle);
            __builder.CloseElement();
        }

        // Then each measurement: an arrowed line spanning exactly the two edges it measures, with an
        // opaque label badge over it (rendered separately below, after all lines, so no line ever
        // crosses over an already-drawn label).
        foreach (Dimension dim in Dimensions)
        {
            // Lines are drawn in one loop and labels in a second one, so no later line can be
            // painted over an earlier label's opaque background.
            __builder.OpenElement(27, "line");
            __builder.AddAttribute(28, "x1", Num(dim.X1));
            __builder.AddAttribute(29, "y1", Num(dim.Y1));
            __builder.AddAttribute(30, "x2", Num(dim.X2));
            __builder.AddAttribute(31, "y2", Num(dim.Y2));
            __builder.AddAttribute(32, "marker-start", "url(#rcc-legend-arrow)");
            __builder.AddAttribute(33, "marker-end", "url(#rcc-legend-arrow)");
            __builder.AddAttribute(34, "style", DimensionStyle);
            __builder.CloseElement();
        }
        foreach (Dimension dim in Dimensions)
        {
            __builder.AddContent(35, LabelMarkup(dim));
        }

        __builder.CloseElement();
    }

    static MarkupString LabelMarkup(Dimension dim)
    {
        // The label is HTML-encoded before insertion into raw markup. The anchor and numbers are
        // inserted as they are.
        return new MarkupString(LabelBackground(dim) + $"<text x=\"{Num(dim.TextX)}\" y=\"{Num(dim.TextY)}\" text-anchor=\"{dim.Anchor}\" " +
            $"dominant-baseline=\"middle\" style=\"{TextStyle}\">{WebUtility.HtmlEncode(dim.Label)}</text>");
    }

    // An opaque rect behind a label token, sized from its approximate rendered width — what hides
    // the measurement line crossing underneath.
    static string LabelBackground(Dimension dim)
    {
        // The width is estimated from the character count, since there is no font measurement. For
        // example, "capture width" is 13 chars × 7.3 + 8 = 102.9 px.
        double width = (dim.Label.Length * CharWidth) + (LabelPadding * 2);
        // The horizontal offset mirrors the SVG text-anchor. Any anchor other than "start" or
        // "end" is centred like "middle".
        double x = dim.Anchor switch
        {
            "start" => dim.TextX - LabelPadding,
            "end" => dim.TextX - width + LabelPadding,
            _ => dim.TextX - width / 2,
        };
        // The rect is centred vertically on TextY because the text uses
        // dominant-baseline="middle".
        return $"<rect x=\"{Num(x)}\" y=\"{Num(dim.TextY - (LabelHeight / 2))}\" width=\"{Num(width)}\" " +
            $"height=\"{Num(LabelHeight)}\" style=\"fill: var(--background)\" />";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.' in SVG attributes even under comma-decimal
    /// cultures. The "0.##" format rounds to at most two decimals and drops trailing zeros.
    /// </summary>
    static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    sealed record Dimension(string Label, double X1, double Y1, double X2, double Y2,
        double TextX, double TextY, string Anchor);
    sealed record Line(double X1, double Y1, double X2, double Y2);
}
