using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Shows a labelled block of text with a copy button. The component never copies anything itself;
/// it hands Text to OnCopy and leaves the clipboard to the parent.
/// </summary>
public class CopyBlock : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "space-y-1");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "flex items-center justify-between gap-2");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "text-xs font-medium");
        __builder.AddContent(6, Label);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n        ");
        __builder.OpenComponent<BbButton>(8);
        __builder.AddComponentParameter(9, "Variant", ButtonVariant.Ghost);
        __builder.AddComponentParameter(10, "Size", ButtonSize.Small);
        // With an empty Label the accessible name is just "Copy the ".
        __builder.AddComponentParameter(11, "AriaLabel", "Copy the " + Label);
        // The lambda reads Text when the button is clicked, not when the tree is built, so a click
        // after a re-render sends the current value. With no OnCopy bound, the click does nothing.
        __builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCopy.InvokeAsync(Text)));
        __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<LucideIcon>(14);
            __builder2.AddComponentParameter(15, "Name", "copy");
            __builder2.AddComponentParameter(16, "Size", 13);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenElement(18, "pre");
        // whitespace-pre-wrap keeps line breaks, and break-all lets long unbroken strings wrap
        // inside the block instead of overflowing it.
        __builder.AddAttribute(19, "class", "text-xs font-mono bg-muted rounded p-2 whitespace-pre-wrap break-all");
        __builder.AddContent(20, Text);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter]
    public EventCallback<string> OnCopy { get; set; }
    [Parameter, EditorRequired]
    public string Label { get; set; } = "";
    [Parameter, EditorRequired]
    public string Text { get; set; } = "";
}
