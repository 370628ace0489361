using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// One named row of a composition breakdown: a LABEL, a slim <see cref="ProportionBar"/> without
/// legend, and a <see cref="StatusMarker"/> per segment beneath it, standardizing the per-agent and
/// per-run breakdown rows. A sibling of <see cref="StatusMarker"/> and <see cref="ProportionBar"/>,
/// composing both: the markers label the segments and the bar shows their shares.
///
/// The label carries its full value as a hover <c>title</c>, and the bar's <c>title</c> carries the
/// segment labels in text so the colored bar is never the sole carrier of meaning.
/// </summary>
public class BreakdownRow : ComponentBase
{
    /// <summary>The row's name, e.g. an agent or a run's composition.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    /// <summary>
    /// Optional Lucide-icon <b>name</b> (the canonical <see cref="LucideIcon" /> form, e.g.
    /// "bot") rendered before the label to distinguish row kinds visually (e.g. agent vs. run).
    /// Null shows no icon.
    /// </summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>The proportion segments of the row's composition; they feed both the bar and the status markers.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<BarSegment> Segments { get; set; } = [];

    /// <summary>Extra attributes spread onto the root element, for composition.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>Hover tooltip for the bar: each segment's plain-English <see cref="BarSegment.Label"/>, so the colored bar is never the sole carrier of meaning.</summary>
    private string Explanation =>
        string.Join(", ", Segments.Select(s => s.Label));

    /// <summary>
    /// Segment labels appear three times: the bar tooltip, the markers and the bar's segments. An
    /// empty Segments list gives an empty bar, an empty tooltip and no markers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-breakdown-row");
        builder.AddMultipleAttributes(2, AdditionalAttributes);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "bridavan-breakdown-row__name");
        // Only null suppresses the icon; an empty string still renders a LucideIcon with that
        // name.
        if (Icon is not null)
        {
            builder.OpenComponent<LucideIcon>(5);
            builder.AddComponentParameter(6, "Name", Icon);
            builder.AddComponentParameter(7, "Size", 13);
            // The icon only tells row kinds apart visually; the label text carries the name for
            // assistive technology.
            builder.AddComponentParameter(8, "aria-hidden", "true");
            builder.AddComponentParameter(9, "Class", "bridavan-breakdown-row__icon");
            builder.CloseComponent();
        }
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "bridavan-breakdown-row__label");
        // The title repeats the label so a name cut short by CSS can still be read in full on
        // hover.
        builder.AddAttribute(12, "title", Label);
        builder.AddContent(13, Label);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n    ");

        builder.OpenComponent<ProportionBar>(15);
        builder.AddComponentParameter(16, "Segments", Segments);
        // The legend is turned off because the status markers below already label every segment.
        builder.AddComponentParameter(17, "Slim", true);
        builder.AddComponentParameter(18, "ShowLegend", false);
        // Explanation joins labels in segment order, e.g. "Online, Offline" for two segments.
        builder.AddComponentParameter(19, "title", Explanation);
        builder.CloseComponent();

        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "bridavan-breakdown-row__counts");
        // One marker per segment, in the same order as the bar, so markers and bar colors line up
        // by position.
        foreach (var segment in Segments)
        {
            builder.OpenComponent<StatusMarker>(23);
            builder.AddComponentParameter(24, "Tone", segment.Tone);
            builder.AddComponentParameter(25, "Label", segment.Label);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
