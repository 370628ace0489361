using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The typed alternative between the two story-driving inputs: a hairline rule with the word
/// "or" centered on it, in <c>OrDivider.razor.css</c> (styling not expressible as Tailwind —
/// the <c>::before</c>/<c>::after</c> lines).
/// </summary>
public class OrDivider : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The rule lines are drawn by the CSS pseudo-elements on this div, so the class name must
        // match the stylesheet.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bridavan-or-divider " + Class);
        __builder.AddAttribute(2, "role", "separator");
        // The word doubles as the separator's accessible name, so changing Word also changes what
        // screen readers announce.
        __builder.AddAttribute(3, "aria-label", Word);
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "bridavan-or-divider__word");
        __builder.AddContent(6, Word);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>The connecting word. Defaults to "or".</summary>
    [Parameter]
    public string Word { get; set; } = "or";

    /// <summary>Extra CSS classes.</summary>
    [Parameter]
    public string? Class { get; set; }
}
