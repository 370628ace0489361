using BridaVan.DesignSystem.Internal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A small connected picker (time, view mode, a single-choice facet). Each option is a
/// <see cref="SegmentedOption{TValue}"/> button; the selected one is "on". Pass a single
/// <c>Value</c> (+ <c>ValueChanged</c>) or, with <c>Multiple</c> and <c>Values</c>
/// (+ <c>ValuesChanged</c>), a multi-select set.
/// </summary>
public class SegmentedControl<TValue> : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<Choice<TValue>> Options { get; set; } = [];
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public bool Multiple { get; set; }
    /// <summary>
    /// Used only when Multiple is true; Value and ValueChanged are ignored in that mode, and the
    /// reverse holds for single mode.
    /// </summary>
    [Parameter] public IReadOnlyCollection<TValue> Values { get; set; } = [];
    [Parameter] public EventCallback<IReadOnlyList<TValue>> ValuesChanged { get; set; }
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Class { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// A new callback is created on each read, so every render passes fresh delegates to each
    /// option.
    /// </summary>
    private EventCallback<TValue> PickCallback => EventCallback.Factory.Create<TValue>(this, PickAsync);
    private EventCallback<TValue> ToggleCallback => EventCallback.Factory.Create<TValue>(this, ToggleAsync);

    private bool IsOn(TValue value)
        => Multiple ? Values.Contains(value) : EqualityComparer<TValue>.Default.Equals(value, Value);

    private Task PickAsync(TValue value) => ValueChanged.InvokeAsync(value);

    private Task ToggleAsync(TValue value)
    {
        // Keep the display order of Options so the set reads the same regardless of click order.
        var on = IsOn(value);
        // For an options list A, B, C with Values {C} and a click on A, the result is [A, C].
        // Values not present in Options are dropped, and a duplicate option value appears as often
        // as it does in Options.
        var next = Options.Select(o => o.Value)
            .Where(v => EqualityComparer<TValue>.Default.Equals(v, value) ? !on : Values.Contains(v))
            .ToList();

        return ValuesChanged.InvokeAsync(next);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-segmented " + Class);
        // Single mode is exposed as a radiogroup and multi mode as a plain group, to match the
        // single- or multi-choice semantics.
        builder.AddAttribute(2, "role", Multiple ? "group" : "radiogroup");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        // Unmatched attributes come after class, role and aria-label, so for the same name the
        // caller's value takes precedence.
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        foreach (var option in Options)
        {
            builder.OpenComponent<SegmentedOption<TValue>>(5);
            builder.AddComponentParameter(6, "Value", option.Value);
            builder.AddComponentParameter(7, "Label", option.Label);
            builder.AddComponentParameter(8, "Hint", option.Hint);
            builder.AddComponentParameter(9, "On", IsOn(option.Value));
            builder.AddComponentParameter(10, "Multiple", Multiple);
            builder.AddComponentParameter(11, "Disabled", Disabled);
            builder.AddComponentParameter(12, "OnPress", Multiple ? ToggleCallback : PickCallback);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
