using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// A bar that empties with the code's 30-second window, so whether a code will still be valid when it
/// is read is visible rather than something to find out mid-run. Its fill colour comes from
/// <c>TotpDisplay.FillClass</c>.
/// </summary>
public class TotpCountdown : ComponentBase
{
    private const int WindowSeconds = 30;

    [Parameter] public int SecondsRemaining { get; set; }

    /// <summary>
    /// Clamped so an out-of-range value cannot overflow the bar; with integer division, 15 seconds
    /// gives 50% and 29 gives 96%.
    /// </summary>
    private int RemainingPercent => Math.Clamp(SecondsRemaining, 0, WindowSeconds) * 100 / WindowSeconds;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The label and aria-valuenow use the raw value, not the clamped one, so screen readers
        // hear exactly what was passed in.
        var label = $"{SecondsRemaining} seconds until this code changes";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-1.5 w-full rounded bg-muted overflow-hidden");
        builder.AddAttribute(2, "role", "progressbar");
        builder.AddAttribute(3, "aria-valuemin", "0");
        builder.AddAttribute(4, "aria-valuemax", WindowSeconds);
        builder.AddAttribute(5, "aria-valuenow", SecondsRemaining);
        builder.AddAttribute(6, "aria-label", label);
        builder.AddAttribute(7, "title", label);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", $"h-full rounded {TotpDisplay.FillClass(SecondsRemaining)}");
        builder.AddAttribute(10, "style", $"width: {RemainingPercent}%");
        builder.CloseElement();
        builder.CloseElement();
    }
}
