using BridaVan.DesignSystem.Components;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// One line of a progress indicator: a spinner with the current step and, when known, a progress bar and the time
/// left.
/// </summary>
public class ProgressLine : ComponentBase
{
    private string TimeLeft()
    {
        // Without an estimate nothing is appended, so the percentage stands alone and
        // RemainingScope is not shown either.
        if (Remaining is not { } remaining)
        {
            return "";
        }

        if (remaining < TimeSpan.FromMinutes(1))
        {
            return " · less than a minute left" + RemainingScope;
        }

        // Minutes are rounded up so the estimate never undershoots: 2 min 10 s shows "about 3 min
        // left". Anything under one minute takes the branch above instead.
        return $" · about {(int)Math.Ceiling(remaining.TotalMinutes)} min left{RemainingScope}";
    }

    /// <summary>
    /// The step that is running.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = "";

    /// <summary>
    /// An optional line under the bar, in smaller monospace type: the current host, device, file or similar.
    /// </summary>
    [Parameter]
    public string? Detail { get; set; }

    /// <summary>
    /// How far along the current step is, in percent (0-100). When set, a progress bar is rendered instead of the
    /// indeterminate pulse.
    /// </summary>
    [Parameter]
    public int? Percent { get; set; }

    /// <summary>
    /// If set, the estimated time left, rendered next to the percentage as "about n min left" or "less than a
    /// minute left".
    /// </summary>
    [Parameter]
    public TimeSpan? Remaining { get; set; }

    /// <summary>
    /// What the <see cref="Remaining" /> refers to, appended directly after the remaining time, e.g. " to upgrade on
    /// all hosts". When not set, the estimate just says the time left.
    /// </summary>
    [Parameter]
    public string RemainingScope { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-1.5");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
        builder.OpenComponent<BbSpinner>(4);
        builder.AddComponentParameter(5, "Size", SpinnerSize.Small);
        builder.AddComponentParameter(6, "Class", "shrink-0");
        builder.CloseComponent();
        // The sequence numbers are fixed literals so the diff can match frames across renders; a
        // newly inserted frame needs a new number rather than a shift of the later ones.
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "truncate");
        builder.AddContent(10, Label);
        builder.CloseElement();
        // The percentage and the time left share one span and both appear only when Percent is
        // set, so a Remaining given with no Percent is never shown.
        if (Percent is { } shownPercent)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "ml-auto shrink-0 tabular-nums");
            builder.AddContent(13, shownPercent);
            builder.AddContent(14, "%");
            builder.AddContent(15, TimeLeft());
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Percent is { } percent)
        {
            builder.OpenComponent<BbProgress>(16);
            // The percentage is passed through as given; keeping it within 0–100 against Max 100
            // is the caller's job.
            builder.AddComponentParameter(17, "Value", (double)percent);
            builder.AddComponentParameter(18, "Max", 100d);
            builder.AddComponentParameter(19, "Class", "h-1.5");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<IndeterminateProgress>(20);
            // The pulse carries no numbers, so the step label serves as its accessible name.
            builder.AddComponentParameter(21, "AriaLabel", Label);
            builder.CloseComponent();
        }

        if (!string.IsNullOrEmpty(Detail))
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "text-xs font-mono text-muted-foreground truncate");
            // The title repeats the detail so a value cut off by truncate can still be read in
            // full on hover.
            builder.AddAttribute(24, "title", Detail);
            builder.AddContent(25, Detail);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
