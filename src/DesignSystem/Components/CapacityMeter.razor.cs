using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A CAPACITY meter: the <c>n</c> of <c>total</c> slots a global resource has in use, drawn
/// as a <c>Limit</c>-long stack of lanes with the <see cref="Stat"/> big-number readout beside it.
/// Each lane is one slot; the first <c>InUse</c> lanes are marked "in use" and <c>Waiting</c>
/// (devices requesting a connection that are not yet using one) are drawn after them in the
/// warning tone.
///
/// This component takes re-derived counts only and ASSERTS NOTHING about where they come from: the
/// caller derives <c>InUse</c>/<c>Limit</c>/<c>Waiting</c> however its data allows, and a count that
/// is not derivable from the rendered rows MUST ride with a doc comment pointing at its real source
/// so it cannot be mistaken for a renderer truth.
/// The readout carries the exact numbers; the lanes use <c>role="img"</c> plus an
/// <c>aria-label</c> stating the in-use, limit and waiting counts, since color alone does not convey them.
/// </summary>
public class CapacityMeter : ComponentBase
{
    /// <summary>
    /// Invariant culture keeps the numbers free of locale digit grouping or other digit forms.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // Cap the drawn waiting lanes: a surge of 40 waiting devices must not grow the stack without
    // bound. The aria-label still states the true count; the lanes just stop adding information past
    // this budget.
    private const int MaxWaitingLanes = 10;

    /// <summary>The slots currently in use, drawn as the first lanes.</summary>
    [Parameter, EditorRequired] public int InUse { get; set; }

    /// <summary>The total slots (the resource's hard cap); the meter has this many slot lanes.</summary>
    [Parameter, EditorRequired] public int Limit { get; set; }

    /// <summary>Sessions waiting for a free slot, drawn as warning-toned lanes after the slot lanes.</summary>
    [Parameter] public int Waiting { get; set; }

    /// <summary>
    /// The entity name ("agents", "devices", ...) completing the readout's "of <c>Limit</c>
    /// <c>Noun</c>" line next to the <see cref="Stat"/> value and the lanes' aria-label. Required:
    /// a per-caller value like every other wording this component renders.
    /// </summary>
    [Parameter, EditorRequired] public string Noun { get; set; } = "";

    /// <summary>Extra attributes spread onto the root wrapper, for composition.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-capacity");
        builder.AddMultipleAttributes(2, AdditionalAttributes);

        builder.OpenComponent<Stat>(3);
        // Stat shows the in-use count; the Unit text reads "of 8 agents" for Limit 8 and Noun
        // "agents".
        builder.AddComponentParameter(4, "Value", InUse.ToString(Invariant));
        builder.AddComponentParameter(5, "Unit", "of " + Limit.ToString(Invariant) + " " + Noun);
        builder.CloseComponent();

        builder.AddMarkupContent(6, "\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "bridavan-capacity__lanes");
        builder.AddAttribute(9, "role", "img");
        // The aria-label always states the true Waiting count, e.g. "3 of 8 agents in use, 40
        // waiting", even when fewer lanes are drawn.
        builder.AddAttribute(10, "aria-label", $"{InUse} of {Limit} {Noun} in use, {Waiting} waiting");

        // One lane per slot: InUse 3, Limit 8 gives 3 used and 5 free lanes. An InUse above Limit
        // marks every lane used and draws no extra; a Limit of zero or below draws no slot lanes.
        for (var lane = 0; lane < Limit; lane++)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", lane < InUse ? "bridavan-capacity__lane is-used" : "bridavan-capacity__lane");
            builder.CloseElement();
        }

        // With Waiting 40 only 10 warning lanes are drawn; a negative Waiting draws none.
        var waitingLanes = Math.Min(Waiting, MaxWaitingLanes);
        for (var lane = 0; lane < waitingLanes; lane++)
        {
            builder.OpenElement(13, "span");
            // Waiting lanes take the warning tone's class to set them apart from free slots.
            builder.AddAttribute(14, "class", "bridavan-capacity__lane is-waiting " + StatusTones.CssClass(StatusTone.Warning));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
