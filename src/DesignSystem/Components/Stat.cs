using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>A headline number with its unit after it, e.g. "21 tests"; Size sets the numeral's scale.</summary>
public class Stat : ComponentBase
{
    [Parameter, EditorRequired] public string Value { get; set; } = "";
    [Parameter] public string? Unit { get; set; }
    [Parameter] public StatSize Size { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The modifier is the StatSize member's name lowercased, so each member needs a matching
        // is-… class; an unset Size uses the enum's zero member.
        builder.AddAttribute(1, "class", $"bridavan-stat is-{Size.ToString().ToLowerInvariant()}");
        // Captured attributes come after class, so a caller's own class attribute replaces the
        // stat classes.
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "bridavan-stat__value");
        builder.AddContent(5, Value);
        builder.CloseElement();
        // A null or empty Unit leaves out the unit span entirely.
        if (!string.IsNullOrEmpty(Unit))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "bridavan-stat__unit");
            builder.AddContent(8, Unit);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
