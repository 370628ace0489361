using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A single-ring DONUT gauge: a muted track plus one value arc for one of the page's headline
/// percentages, with the numeral centered in the ring for an at-a-glance read. Deliberately NOT
/// a chart library — the ring is plain SVG <c>circle</c>s whose arc length is the
/// <c>stroke-dasharray</c> share (<c>PCT</c> of a 100-unit path), so it renders with no JS/library
/// dependency and resizes crisply. The arc length derives from <see cref="Percent"/>, so the ring
/// always agrees with the readout; with no value the ring shows only its track and the readout a dash.
/// </summary>
public class Donut : ComponentBase
{
    /// <summary>
    /// Invariant culture keeps the dasharray a plain integer that SVG can parse in any locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The 0–100 share the arc fills and the center numeral reads; null when there is no value.</summary>
    [Parameter, EditorRequired] public int? Percent { get; set; }

    /// <summary>Accessible label naming the measured share (e.g. "Live agents as a percentage of active licenses").</summary>
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";

    /// <summary>Extra attributes spread onto the root <c>.bridavan-donut</c> wrapper, for composition or test hooks.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-donut");
        // The wrapper is the one accessible image; the ring and numeral are described by AriaLabel
        // rather than read out.
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        builder.AddMultipleAttributes(4, AdditionalAttributes);

        builder.OpenElement(5, "svg");
        builder.AddAttribute(6, "class", "bridavan-donut__ring");
        builder.AddAttribute(7, "viewBox", "0 0 36 36");
        builder.AddAttribute(8, "aria-hidden", "true");
        // r = 15.9155 gives a circumference of about 100 (2 × π × 15.9155), so dasharray units map
        // one-to-one onto percent. The value circle must keep the same radius.
        builder.AddMarkupContent(9, "<circle class=\"bridavan-donut__track\" cx=\"18\" cy=\"18\" r=\"15.9155\" fill=\"none\" stroke-width=\"3.4\"></circle>");
        // Percent 0 still draws the value circle, with a zero-length dash; only null leaves just
        // the track.
        if (Percent is int arc)
        {
            builder.OpenElement(10, "circle");
            builder.AddAttribute(11, "class", "bridavan-donut__value");
            builder.AddAttribute(12, "cx", "18");
            builder.AddAttribute(13, "cy", "18");
            builder.AddAttribute(14, "r", "15.9155");
            builder.AddAttribute(15, "fill", "none");
            builder.AddAttribute(16, "stroke-width", "3.4");
            // Percent 72 gives "72 100": a 72-unit dash and a 100-unit gap, so the arc covers 72%
            // of the ring. The value is not clamped, so one over 100 draws a full ring.
            builder.AddAttribute(17, "stroke-dasharray", arc.ToString(Invariant) + " 100");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n    ");

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "bridavan-donut__label");
        if (Percent is int percent)
        {
            // The numeral uses the same Percent as the arc, so readout and ring always match.
            builder.AddContent(21, percent.ToString(Invariant));
            builder.AddMarkupContent(22, "<span class=\"bridavan-donut__unit\">%</span>");
        }
        else
        {
            // Null shows a dash rather than 0 so a missing value is not read as zero percent.
            builder.AddContent(23, "—");
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
