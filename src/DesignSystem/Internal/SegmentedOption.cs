using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Internal;

// Renders one option of a segmented control as a button. A single-select option is a
// radio marked with aria-checked; a multi-select option is an independent toggle marked
// with aria-pressed. Pressing either raises OnPress with the option's Value.
public class SegmentedOption<TValue> : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The two branches use disjoint sequence numbers (0–7 and 8–16), so switching Multiple
        // swaps the whole element instead of diffing one button's attributes into the other's.
        if (Multiple)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "bridavan-segmented__option");
            // The value is written as the string "true"/"false" because a bool false would drop
            // the attribute entirely, and a toggle button needs aria-pressed present in both
            // states.
            builder.AddAttribute(3, "aria-pressed", On ? "true" : "false");
            builder.AddAttribute(4, "title", Hint);
            // A false bool omits the attribute, so the button is disabled only while Disabled is
            // true.
            builder.AddAttribute(5, "disabled", Disabled);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PressAsync));
            builder.AddContent(7, Label);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "bridavan-segmented__option");
        builder.AddAttribute(11, "role", "radio");
        builder.AddAttribute(12, "aria-checked", On ? "true" : "false");
        builder.AddAttribute(13, "title", Hint);
        builder.AddAttribute(14, "disabled", Disabled);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PressAsync));
        builder.AddContent(16, Label);
        builder.CloseElement();
    }

    [Parameter, EditorRequired]
    public TValue Value { get; set; } = default!;

    [Parameter]
    public string? Hint { get; set; }

    [Parameter]
    public bool On { get; set; }

    [Parameter]
    public bool Multiple { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    [Parameter]
    public EventCallback<TValue> OnPress { get; set; }

    /// <summary>
    /// A disabled button raises no click, so OnPress fires only for an enabled option.
    /// </summary>
    private Task PressAsync() => OnPress.InvokeAsync(Value);
}
