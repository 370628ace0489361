using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A progress track with no known share: a bar that keeps moving while a step reports no percent,
/// so a quiet step reads busy, not stuck.
/// </summary>
public class IndeterminateProgress : ComponentBase
{
    /// <summary>Names the step for assistive technology, e.g. "Unpacking".</summary>
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-progress-indeterminate");
        // A progressbar without aria-valuenow is announced as busy with no value.
        builder.AddAttribute(2, "role", "progressbar");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        builder.AddMarkupContent(4, "<span class=\"bridavan-progress-indeterminate__bar\"></span>");
        builder.CloseElement();
    }
}
