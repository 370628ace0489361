using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// CenteredStage — one intro column (an icon mark or the BridaVan logo, a title, a description and
/// the caller's body) centered on the page. With <see cref="Overlay"/> the stage is rendered as a
/// modal dialog layer.
/// </summary>
public class CenteredStage : ComponentBase
{
    /// <summary>Headline.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Body copy under the title; only shown together with a title.</summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>Lucide icon name for the mark above the title, e.g. "lock-keyhole".</summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>Show the BridaVan logo instead of an icon mark (ignored when an Icon is set).</summary>
    [Parameter] public bool Logo { get; set; }

    /// <summary>Column width: StageWidth.Medium, StageWidth.Wide, or narrow for anything else.</summary>
    [Parameter] public StageWidth Width { get; set; }

    /// <summary>Render the stage as a modal dialog layer.</summary>
    [Parameter] public bool Overlay { get; set; }

    /// <summary>aria-label for the Overlay dialog, used when there is no Title.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>The body: a login form, a notice card…</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Extra classes on the stage root.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Any value other than Medium or Wide, including the default, falls back to the narrow column.
    /// </summary>
    private string WidthClass => Width switch
    {
        StageWidth.Medium => "bridavan-stage__column--medium",
        StageWidth.Wide => "bridavan-stage__column--wide",
        _ => "bridavan-stage__column--narrow",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is interpolated as is; a null Class or a false Overlay leaves only extra spaces in
        // the attribute.
        builder.AddAttribute(1, "class", $"bridavan-stage {(Overlay ? "bridavan-stage--overlay" : "")} {Class}");
        // Blazor omits an attribute whose value is null, so role, aria-modal and aria-label appear
        // only in Overlay mode.
        builder.AddAttribute(2, "role", Overlay ? "dialog" : null);
        builder.AddAttribute(3, "aria-modal", Overlay ? "true" : null);
        // Title wins over AriaLabel; an empty Title still takes the label's place, since only null
        // falls through.
        builder.AddAttribute(4, "aria-label", Overlay ? (Title ?? AriaLabel) : null);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", $"bridavan-stage__column {WidthClass}");

        // The icon is checked first, so Logo has no effect while Icon is set; with neither, no
        // mark is rendered.
        if (Icon != null)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "bridavan-stage__mark");
            builder.OpenComponent<LucideIcon>(9);
            builder.AddComponentParameter(10, "Name", Icon);
            builder.AddComponentParameter(11, "Size", 28);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Logo)
        {
            builder.OpenElement(12, "img");
            builder.AddAttribute(13, "class", "bridavan-stage__logo");
            builder.AddAttribute(14, "src", "_content/BridaVan.UI/bridavan-logo.svg");
            builder.AddAttribute(15, "alt", "BridaVan");
            builder.CloseElement();
        }

        // Description sits inside this block, so a description without a title is never shown.
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "bridavan-stage__text");
            builder.OpenElement(18, "h1");
            builder.AddAttribute(19, "class", "bridavan-stage__title");
            builder.AddContent(20, Title);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(Description))
            {
                builder.OpenElement(21, "p");
                builder.AddAttribute(22, "class", "bridavan-stage__description");
                builder.AddContent(23, Description);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The body renders after the intro text, inside the same column.
        builder.AddContent(24, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
