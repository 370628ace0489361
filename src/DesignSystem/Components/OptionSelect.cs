using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The one structured option picker, for known sets the user picks from: it opens the app's
/// <see cref="BbSelect{TValue}"/> dropdown — the same overlay and keyboard behaviour as every
/// other dropdown, in BOTH possible containing blocks (inside a <see cref="Drawer"/> it
/// portals above the full-viewport scrim, outside one it anchors under the trigger).
/// </summary>
/// <remarks>
/// The labels ride on the dropdown's canonical text slots (<c>DisplayTextSelector</c> for the
/// chosen value, <c>BbSelectItem.Text</c> for the menu row), lead <see cref="Choice{TValue}.Tone"/>
/// icons on both, and trail the interactive <see cref="Choice{TValue}.Hint"/> explanation
/// subordinately in the menu.
/// </remarks>
public class OptionSelect<TValue> : ComponentBase
{
    /// <summary>The selected value (two-way).</summary>
    [Parameter]
    public TValue? Value { get; set; }

    /// <summary>Notified on change.</summary>
    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>The options to choose from, in display order. Required.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<Choice<TValue>> Options { get; set; } = [];

    /// <summary>Placeholder shown while <see cref="Value"/> matches no option.</summary>
    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>The id that a visible <c>&lt;CodeLabel For&gt;</c> points at.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>The <c>aria-label</c> when there is no visible label element.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Whether the picker is disabled.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Extra CSS classes for the select.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Extra CSS classes for the trigger.</summary>
    [Parameter]
    public string? TriggerClass { get; set; }

    /// <summary>
    /// The first option whose Value equals the bound Value wins, so duplicate values in Options
    /// always resolve to the earlier entry; no match yields null.
    /// </summary>
    private Choice<TValue>? Selected => Options.FirstOrDefault(c => EqualityComparer<TValue>.Default.Equals(c.Value, Value));

    /// <summary>
    /// The text falls back to the value's own ToString when no option matches, and to an empty
    /// string for a null value, so the trigger never receives null.
    /// </summary>
    internal string LabelOf(TValue value) => Options.FirstOrDefault(c => EqualityComparer<TValue>.Default.Equals(c.Value, value))?.Label
        ?? (value?.ToString() ?? "");

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BbSelect<TValue>>(0);
        __builder.AddComponentParameter(1, "Value", Value);
        // The callback is re-created on each render from the parent's ValueChanged, so BbSelect
        // notifies the parent directly and this component keeps no copy of the selection.
        __builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<TValue>(this, ValueChanged));
        __builder.AddComponentParameter(3, "Disabled", Disabled);
        __builder.AddComponentParameter(4, "DisplayTextSelector", (Func<TValue, string>)LabelOf);
        __builder.AddComponentParameter(5, "Class", Class);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder1 =>
        {
            __builder1.OpenComponent<BbSelectTrigger<TValue>>(7);
            __builder1.AddComponentParameter(8, "id", Id);
            __builder1.AddComponentParameter(9, "aria-label", AriaLabel);
            // The tooltip carries the full label, which keeps it readable when the trigger
            // truncates it; with no matching option the title is null.
            __builder1.AddComponentParameter(10, "title", Selected?.Label);
            __builder1.AddComponentParameter(11, "Class", "bridavan-option-select " + TriggerClass);
            __builder1.AddAttribute(12, "ChildContent", (RenderFragment)(__builder2 =>
            {
                // Only a toned selection renders its own icon and label in the trigger; otherwise
                // BbSelectValue shows the DisplayTextSelector text or the Placeholder.
                if (Selected?.Tone is { } tone)
                {
                    __builder2.OpenElement(13, "span");
                    __builder2.AddAttribute(14, "class", "bridavan-option__lead");
                    __builder2.OpenComponent<LucideIcon>(15);
                    __builder2.AddComponentParameter(16, "Name", StatusTones.Icon(tone));
                    __builder2.AddComponentParameter(17, "Size", 14);
                    __builder2.AddComponentParameter(18, "aria-hidden", "true");
                    __builder2.AddComponentParameter(19, "Class", "bridavan-option__icon " + StatusTones.TextClass(tone));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(20, "\n                ");
                    __builder2.OpenElement(21, "span");
                    __builder2.AddAttribute(22, "class", "bridavan-option__label");
                    // Selected is non-null here because the pattern above matched its Tone; this
                    // is a second lookup, since Selected is recomputed on each access.
                    __builder2.AddContent(23, Selected!.Label);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(24, "span");
                    __builder2.AddAttribute(25, "class", "bridavan-option__value");
                    __builder2.OpenComponent<BbSelectValue>(26);
                    __builder2.AddComponentParameter(27, "Placeholder", Placeholder);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }));
            __builder1.CloseComponent();
            __builder1.AddMarkupContent(28, "\n    ");
            __builder1.OpenComponent<BbSelectContent<TValue>>(29);
            __builder1.AddAttribute(30, "ChildContent", (RenderFragment)(__builder2 =>
            {
                foreach (var choice in Options)
                {
                    // Rows with neither tone nor hint pass only Text, letting BbSelectItem render
                    // its default content.
                    if (choice.Tone is null && choice.Hint is null)
                    {
                        // Plain rows keep the lean canonical form.
                        __builder2.OpenComponent<BbSelectItem<TValue>>(31);
                        __builder2.AddComponentParameter(32, "Value", choice.Value);
                        __builder2.AddComponentParameter(33, "Text", choice.Label);
                        __builder2.CloseComponent();
                        continue;
                    }
                    __builder2.OpenComponent<BbSelectItem<TValue>>(34);
                    __builder2.AddComponentParameter(35, "Value", choice.Value);
                    // Text is still passed on rich rows so the canonical text slot stays populated
                    // even when ChildContent replaces the visible row.
                    __builder2.AddComponentParameter(36, "Text", choice.Label);
                    __builder2.AddAttribute(37, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenElement(38, "span");
                        __builder3.AddAttribute(39, "class", "bridavan-option");
                        if (choice.Tone is { } tone)
                        {
                            __builder3.OpenComponent<LucideIcon>(40);
                            __builder3.AddComponentParameter(41, "Name", StatusTones.Icon(tone));
                            __builder3.AddComponentParameter(42, "Size", 14);
                            __builder3.AddComponentParameter(43, "aria-hidden", "true");
                            __builder3.AddComponentParameter(44, "Class", "bridavan-option__icon " + StatusTones.TextClass(tone));
                            __builder3.CloseComponent();
                        }
                        __builder3.OpenElement(45, "span");
                        __builder3.AddAttribute(46, "class", "bridavan-option__label");
                        __builder3.AddContent(47, choice.Label);
                        __builder3.CloseElement();
                        // An empty hint string is treated like a missing one, so no empty hint
                        // span is rendered.
                        if (choice.Hint is { Length: > 0 } hint)
                        {
                            __builder3.OpenElement(48, "span");
                            __builder3.AddAttribute(49, "class", "bridavan-option__hint");
                            __builder3.AddContent(50, hint);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                    }));
                    __builder2.CloseComponent();
                }
            }));
            __builder1.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
