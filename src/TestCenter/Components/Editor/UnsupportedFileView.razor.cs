using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Placeholder pane shown when a file cannot be previewed; renders the file's name and icon with a
/// button that raises OnOpenExternally.
/// </summary>
public class UnsupportedFileView : ComponentBase
{
    [Parameter, EditorRequired] public Domain.File File { get; set; } = default!;
    [Parameter] public EventCallback OnOpenExternally { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay fixed per call site across renders so the diff can match
        // frames; those in the fragment methods continue this numbering.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex-1 flex items-center justify-center bg-background p-12");

        builder.OpenComponent<BbEmpty>(2);
        builder.AddComponentParameter(3, "Title", File.Name);
        builder.AddComponentParameter(4, "Description", "We don't preview this file type in-app yet.");
        builder.AddAttribute(5, "Icon", new RenderFragment(RenderFileIcon));
        builder.AddAttribute(9, "ChildContent", new RenderFragment(RenderActions));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderFileIcon(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LucideIcon>(6);
        // The false argument is passed to NodeIcons.For unchanged; a file here is never rendered
        // in an open state.
        builder.AddComponentParameter(7, "Name", NodeIcons.For(File, false));
        builder.AddComponentParameter(8, "Size", 24);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(10);
        // Default enum values select the first ButtonVariant and ButtonSize members.
        builder.AddComponentParameter(11, "Variant", default(ButtonVariant));
        builder.AddComponentParameter(12, "Size", default(ButtonSize));
        // Wrapping lets a parameterless callback receive the button's MouseEventArgs; an unset
        // OnOpenExternally makes the click do nothing.
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenExternally));
        builder.AddAttribute(14, "ChildContent", new RenderFragment(RenderOpenExternallyLabel));
        builder.CloseComponent();
    }

    private void RenderOpenExternallyLabel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LucideIcon>(15);
        builder.AddComponentParameter(16, "Name", "external-link");
        builder.AddComponentParameter(17, "Size", 13);
        builder.AddComponentParameter(18, "Class", "mr-1.5");
        builder.CloseComponent();
        // The whitespace is kept as markup, so the label is spaced as authored next to the icon.
        builder.AddMarkupContent(19, "\n                Open externally\n            ");
    }
}
