using System.Globalization;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

public class TimeoutFields : ComponentBase
{
    /// <summary>
    /// Ms values are divided by this as a double, so 1250 shows as "1.25" rather than being cut to
    /// a whole second.
    /// </summary>
    private const double MillisecondsPerSecond = 1000;
    private const string MinSeconds = "0.001";
    private const string RowClass = "flex items-center justify-between gap-3 text-xs";
    private const string InputClass = "w-24 h-8";

    [Parameter]
    public IReadOnlyList<InstanceOperation> Operations { get; set; } = [];

    [Parameter]
    public PhaseTimeouts? Timeouts { get; set; }

    [Parameter]
    public EventCallback<PhaseTimeouts?> TimeoutsChanged { get; set; }

    [Parameter]
    public int? ConnectTimeoutMs { get; set; }

    [Parameter]
    public EventCallback<int?> ConnectTimeoutMsChanged { get; set; }

    [Parameter]
    public TimeSpan ConnectDefault { get; set; }

    private readonly LoopHandlers _loop = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position. Inside the loop, rows reuse 5–21 as the
        // diffing model expects, so they must not be renumbered per row.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-span-2 flex flex-col");
        builder.AddMarkupContent(2, "<p class=\"text-xs text-muted-foreground\">\n        How long each step may take, in seconds. Leave a field empty to keep its default.\n    </p>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mt-2 flex flex-col gap-1.5");

        foreach (var operation in Operations)
        {
            foreach (var phase in operation.Phases)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", RowClass);
                builder.OpenElement(7, "span");
                builder.AddContent(8, operation.Label);
                builder.AddMarkupContent(9, " · ");
                builder.AddContent(10, phase.Label);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n                    ");

                // The handler is bound to both ids, so every row reports which slot it edits.
                // Phase ids alone repeat across operations.
                var handler = _loop.For<(string, string), string>((operation.Id, phase.Id), OnPhaseChangedAsync);
                builder.OpenComponent<CodeInput>(12);
                builder.AddComponentParameter(13, "Type", InputType.Number);
                // The minimum matches the 1 ms floor in TryReadMs, but it only guides the browser.
                // Typed values are still checked there.
                builder.AddComponentParameter(14, "min", MinSeconds);
                builder.AddComponentParameter(15, "step", "any");
                builder.AddComponentParameter(16, "inputmode", "decimal");
                builder.AddComponentParameter(17, "AriaLabel", operation.Label + " · " + phase.Label + ", seconds");
                builder.AddComponentParameter(18, "Value", SecondsOf(Timeouts?.Ms(operation.Id, phase.Id)));
                // The placeholder shows the default only while the field is empty, in the same
                // seconds format SecondsOf uses.
                builder.AddComponentParameter(19, "Placeholder", Describe(phase.DefaultTimeout));
                builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, handler));
                builder.AddComponentParameter(21, "Class", InputClass);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", RowClass);
        builder.AddMarkupContent(24, "<span>Connect</span>\n            ");
        builder.OpenComponent<CodeInput>(25);
        builder.AddComponentParameter(26, "Type", InputType.Number);
        builder.AddComponentParameter(27, "min", MinSeconds);
        builder.AddComponentParameter(28, "step", "any");
        builder.AddComponentParameter(29, "inputmode", "decimal");
        builder.AddComponentParameter(30, "AriaLabel", "Connect, seconds");
        builder.AddComponentParameter(31, "Value", SecondsOf(ConnectTimeoutMs));
        builder.AddComponentParameter(32, "Placeholder", Describe(ConnectDefault));
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, OnConnectChangedAsync));
        builder.AddComponentParameter(34, "Class", InputClass);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // One call per (operation, phase): phase names repeat across operations, so both keys are needed.
    private async Task OnPhaseChangedAsync((string Operation, string Phase) key, string? text)
    {
        if (!TryReadMs(text, out var ms))
        {
            // Invalid input raises no change event, so the bound value stays as it was.
            return;
        }

        // With no stored timeouts yet, the first valid entry starts from an empty set, so only the
        // edited slot is written.
        var updated = (Timeouts ?? new()).With(key.Operation, key.Phase, ms);
        await TimeoutsChanged.InvokeAsync(updated);
    }

    private async Task OnConnectChangedAsync(string? text)
    {
        if (!TryReadMs(text, out var ms))
        {
            return;
        }

        await ConnectTimeoutMsChanged.InvokeAsync(ms);
    }

    // Empty clears the slot (its default applies); anything that is not a whole number of
    // milliseconds within [1, int.MaxValue] is ignored.
    private static bool TryReadMs(string? text, out int? ms)
    {
        ms = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank or whitespace-only text counts as valid input, with ms left null, so the slot
            // is cleared and its default applies again.
            return true;
        }

        // Parsing is invariant, so the field accepts "0.5" but never "0,5". Text that does not
        // parse leaves the stored value as it is.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return false;
        }

        // Seconds are rounded to whole milliseconds before the range check, so 0.0004 gives 0 and
        // is rejected, 0.0015 gives 2 and 1.25 gives 1250.
        var rounded = Math.Round(seconds * MillisecondsPerSecond);
        // The upper bound keeps the int cast from overflowing, and it also rejects values that
        // parse as infinity. Negative and zero entries fail the lower bound.
        if (rounded is < 1 or > int.MaxValue)
        {
            return false;
        }

        ms = (int)rounded;
        return true;
    }

    // The field holds whole-milliseconds values; show them as seconds, culture-invariant, so a
    // device pinned to de-DE never renders "0,125".
    private static string? SecondsOf(int? ms) =>
        ms is { } value ? (value / MillisecondsPerSecond).ToString("0.###", CultureInfo.InvariantCulture) : null;

    // The placeholder names the effective default in the same seconds the field edits.
    private static string Describe(TimeSpan span) =>
        span.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
}
