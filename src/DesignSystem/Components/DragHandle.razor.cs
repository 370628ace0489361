using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// The grip a row shows while it can be dragged: a draggable div with a
/// grip-vertical icon, an accessible name and the consuming surface's
/// drag-start and drag-end wiring.
/// <para>
/// When <see cref="Enabled"/> is false it renders a plain, hidden div with
/// no draggable attribute; the row's own template decides what else renders
/// in its place.
/// </para>
/// </summary>
public class DragHandle : ComponentBase
{
    /// <summary>
    /// The consuming surface's drag-start wiring — an unset EventCallback
    /// leaves the handle inert.
    /// </summary>
    [Parameter]
    public EventCallback OnDragStart { get; set; }

    /// <summary>The consuming surface's drag-end wiring — bound the same way as OnDragStart.</summary>
    [Parameter]
    public EventCallback OnDragEnd { get; set; }

    /// <summary>Accessible name of the grip, default "Reorder".</summary>
    [Parameter]
    public string Label { get; set; } = "Reorder";

    /// <summary>
    /// Whether the grip is live. Renders a plain hidden div with no
    /// draggable attribute when false. Defaults to true.
    /// </summary>
    [Parameter]
    public bool Enabled { get; set; } = true;

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The enabled grip is the only draggable element; when disabled no drag wiring is attached
        // at all.
        if (Enabled)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "bridavan-drag-handle is-active");
            __builder.AddAttribute(2, "draggable", "true");
            __builder.AddAttribute(3, "title", "Drag to reorder");
            __builder.AddAttribute(4, "aria-label", Label);
            // Wrapping the parameterless callbacks lets them bind to the DragEventArgs events; an
            // unset callback does nothing when invoked.
            __builder.AddAttribute(5, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, OnDragStart));
            __builder.AddAttribute(6, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
            __builder.OpenComponent<LucideIcon>(7);
            __builder.AddComponentParameter(8, "Name", "grip-vertical");
            __builder.AddComponentParameter(9, "Size", 14);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            // The placeholder keeps the handle's slot in the layout and is hidden from assistive
            // tech because it has no role to announce.
            __builder.AddMarkupContent(10, "<div class=\"bridavan-drag-handle\" aria-hidden=\"true\"></div>");
        }
    }
}
