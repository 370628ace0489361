using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// Marks a feature that is still settling, beside its section's title. It says what the feature
/// is, not a state: a state is a <see cref="StatusMarker"/>.
/// </summary>
public class ExperimentalBadge : ComponentBase
{
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bridavan-experimental-badge");
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.AddContent(3, "Experimental");
        builder.CloseElement();
    }
}
