using System.Globalization;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// How the tests in one run came out, as a count of each result.
///
/// No word in front of the count: the result's name goes into the marker's tooltip and label,
/// and the marker's tone says which result it is.
///
/// Built on <see cref="OutcomeTally" />.
/// </summary>
public class RunTally : ComponentBase
{
    #region Parameters

    /// <summary>The tally, one entry per result there were in the run.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<OutcomeTally> Outcomes { get; set; } = Array.Empty<OutcomeTally>();
    #endregion

    #region Methods

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bridavan-run-tally");

        // Each result is shown as a count alone; an empty tally shows a single muted "No result"
        // marker instead.
        if (Outcomes.Count > 0)
        {
            foreach (var tally in Outcomes)
            {
                // The label joins count and result word, e.g. 3 and its tally label give "3 "
                // followed by that word, for the tooltip and screen readers.
                var label = $"{tally.Count} {TestOutcomeDisplay.TallyLabel(tally.Outcome)}";

                builder.OpenComponent<StatusMarker>(2);
                builder.AddComponentParameter(3, nameof(StatusMarker.Tone), TestOutcomeDisplay.Tone(tally.Outcome));
                // The result's wire name goes on the marker as data-outcome, so styles and tests
                // can select a marker by result.
                builder.AddComponentParameter(4, "data-outcome", TestOutcomeDisplay.ConvoWire(tally.Outcome));
                builder.AddComponentParameter(5, nameof(StatusMarker.Label), tally.Count.ToString(CultureInfo.InvariantCulture));

                // The count is what is shown; the word is what it says of each, so it belongs with
                // the mark as its tooltip rather than printed back.
                builder.AddComponentParameter(6, "title", label);

                // With role img and a label, assistive technology reads "3 …" as one thing rather
                // than a bare number.
                builder.AddComponentParameter(7, "role", "img");
                builder.AddComponentParameter(8, "aria-label", label);
                builder.CloseComponent();
            }

            // The element is closed on both paths; the early return skips the empty-state marker.
            builder.CloseElement();

            return;
        }

        builder.OpenComponent<StatusMarker>(9);
        builder.AddComponentParameter(10, nameof(StatusMarker.Tone), StatusTone.Muted);
        builder.AddComponentParameter(11, nameof(StatusMarker.Label), "No result");
        builder.CloseComponent();

        builder.CloseElement();
    }
    #endregion
}
