using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A count against the period before: the count, the change with its arrow and share of the
/// previous count, and which period it is measured against. 42 against 35 reads "42", "↑ 7 (20%)".
/// </summary>
public class Trend : ComponentBase
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Parameter, EditorRequired] public int Value { get; set; }
    [Parameter, EditorRequired] public int Previous { get; set; }
    /// <summary>Names the period compared against, e.g. "the previous 7 days".</summary>
    [Parameter] public string? PreviousPeriod { get; set; }
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var change = Value - Previous;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"bridavan-trend {Class}");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "bridavan-trend__value");
        builder.AddContent(4, Value.ToString(Invariant));
        builder.CloseElement();
        builder.OpenElement(5, "span");
        // A rise reads in the pass tone, a fall in the fail tone, no change stays neutral.
        builder.AddAttribute(6, "class", "bridavan-trend__change " + StatusTones.TextClass(
            change > 0 ? StatusTone.Pass : change < 0 ? StatusTone.Fail : StatusTone.Neutral));
        var arrow = change > 0 ? "↑" : change < 0 ? "↓" : "→";
        // No share of a previous count of zero: the change is shown alone.
        var share = Previous == 0 ? "" : $" ({Math.Round(Math.Abs(change) * 100.0 / Previous).ToString(Invariant)}%)";
        builder.AddContent(7, $"{arrow} {Math.Abs(change).ToString(Invariant)}{share}");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(PreviousPeriod))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "bridavan-trend__period");
            builder.AddContent(10, "vs " + PreviousPeriod);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
