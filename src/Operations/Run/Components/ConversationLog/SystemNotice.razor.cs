using BridaVan.Operations.Run.Models;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Renders a system notice, styled by its kind.
/// </summary>
public class SystemNotice : ComponentBase
{
    [Parameter, EditorRequired]
    public SystemNoticeItem Item { get; set; } = null!;

    /// <summary>
    /// Stage, and any value added to the enum later, falls back to the info look.
    /// </summary>
    private string KindClass => Item.Kind switch
    {
        SystemNoticeKind.Error => "error",
        SystemNoticeKind.Info => "info",
        _ => "info",
    };

    private string KindIcon => Item.Kind switch
    {
        SystemNoticeKind.Error => "triangle-alert",
        SystemNoticeKind.Info => "info",
        _ => "info",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cl-sys-notice cl-sys-notice--" + KindClass);
        builder.OpenComponent<LucideIcon>(2);
        builder.AddComponentParameter(3, "Name", KindIcon);
        builder.AddComponentParameter(4, "Size", 14);
        builder.AddComponentParameter(5, "Class", "cl-sys-notice__icon");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "cl-sys-notice__body");
        builder.AddContent(9, Item.Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}
