using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

public class InfoHint : ComponentBase
{
    /// <summary>
    /// EditorRequired only warns at build time; if Text is unset the tooltip shows an empty
    /// paragraph.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Text { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Keep sequence numbers constant literals so the renderer's diff matches frames across
        // renders.
        __builder.OpenComponent<BbTooltip>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<BbTooltipTrigger>(2);
            // With AsChild false the trigger renders its own wrapper, which takes this inline-flex
            // class to keep the icon aligned with surrounding text.
            __builder2.AddComponentParameter(3, "AsChild", false);
            __builder2.AddComponentParameter(4, "Class", "inline-flex items-center align-middle cursor-default");
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<LucideIcon>(6);
                __builder3.AddComponentParameter(7, "Name", "info");
                __builder3.AddComponentParameter(8, "Size", 12);
                __builder3.AddComponentParameter(9, "Class", "text-muted-foreground");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n    ");
            __builder2.OpenComponent<BbTooltipContent>(11);
            __builder2.AddComponentParameter(12, "Class", "max-w-64 text-xs font-normal");
            __builder2.AddAttribute(13, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenElement(14, "p");
                // AddContent renders Text as encoded text, so any markup in it shows literally.
                __builder3.AddContent(15, Text);
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
