using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A heading inside a <see cref="SuggestionList"/> over the <see cref="SuggestionItem"/>s that
/// follow it, e.g. "Procedures". Not an option: arrow keys pass over it.
/// </summary>
public class SuggestionGroup : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-suggestions__group");
        builder.AddAttribute(2, "role", "presentation");
        builder.AddContent(3, Label);
        builder.CloseElement();
    }
}
