using BridaVan.Operations.Run.Engine.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using BridaVan.DesignSystem.Components;

using BlazorBlueprint.Icons.Lucide.Components;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Detail-page header card for a <see cref="ToolCatalogEntry"/>: the shared styled icon badge (dynamic
/// <see cref="ToolCatalogEntry.Icon"/>), the name and its one-liner description, and
/// <see cref="ToolDeviceBadges"/> underneath.
/// </summary>
public class ToolDetailHeader : ComponentBase
{
    [Parameter, EditorRequired]
    public ToolCatalogEntry Entry { get; set; } = null!;

    /// <summary>
    /// Rendering dereferences Entry with no null check, so an unset Entry throws on first render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames across renders.
        // Keep them unique and ascending when inserting nodes.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-start gap-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "inline-flex h-11 w-11 shrink-0 items-center justify-center rounded-md bg-muted/40 border");
        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", Entry.Icon);
        builder.AddComponentParameter(6, "Size", 20);
        builder.AddComponentParameter(7, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        // min-w-0 lets this flex child shrink below its content width, so a long name or blurb
        // does not widen the row.
        builder.AddAttribute(9, "class", "min-w-0");
        builder.OpenComponent<CardTitle>(10);
        builder.AddComponentParameter(11, "Text", Entry.Name);
        builder.AddComponentParameter(12, "Sentence", Entry.Blurb);
        builder.CloseComponent();
        builder.OpenComponent<ToolDeviceBadges>(13);
        builder.AddComponentParameter(14, "Devices", Entry.Devices);
        builder.AddComponentParameter(15, "Class", "mt-2");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
