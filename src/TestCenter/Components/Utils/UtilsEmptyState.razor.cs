using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// The "nothing here" tile a tool window shows while it has no rows to list — an icon, a title and,
/// optionally, one muted line naming the affordance (which button adds the first entry, or what to open
/// first).
///
/// It exists so the same block is not pasted into every tool window, each copy free to drift in size
/// and colour.
/// </summary>
public class UtilsEmptyState : ComponentBase
{
    /// <summary>
    /// Both parameters default to empty, so a caller that leaves one out renders a blank title or
    /// icon name instead of failing on null.
    /// </summary>
    [Parameter, EditorRequired] public string Icon { get; set; } = "";
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>
    /// Extra classes forwarded to the empty-state block, so a window placing it somewhere else can
    /// adjust it without re-copying the block.
    /// </summary>
    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// An optional muted line shown under the title. Absent otherwise.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbEmpty>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "Class", Class);
        builder.AddAttribute(3, "Icon", (RenderFragment)(icon =>
        {
            icon.OpenComponent<LucideIcon>(0);
            icon.AddComponentParameter(1, "Name", Icon);
            icon.AddComponentParameter(2, "Size", 28);
            icon.CloseComponent();
        }));
        // A ChildContent fragment is always passed, but it renders nothing when no line was given,
        // so no empty paragraph appears.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            if (ChildContent == null) return;
            content.OpenElement(0, "p");
            content.AddAttribute(1, "class", "text-xs text-muted-foreground");
            content.AddContent(2, ChildContent);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
