using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Header + scrollable list for the run's downloaded files.
/// </summary>
public class DownloadsPane : ComponentBase
{
    /// <summary>
    /// One shared LoopHandlers instance per pane; each row's click handler is built from it with
    /// that row's own path.
    /// </summary>
    private readonly LoopHandlers _loop = new();

    [Parameter, EditorRequired] public RunSummary Run { get; set; } = null!;
    [Parameter] public EventCallback<string> OnOpen { get; set; }

    private Task OpenAsync(string path) => OnOpen.InvokeAsync(path);

    /// <summary>
    /// The folder goes through the same OnOpen callback as single files, so the parent opens both a
    /// file and a folder from one handler.
    /// </summary>
    private Task OpenFolderAsync() => OnOpen.InvokeAsync(Run.DownloadsFolder);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once so the count text and its plural suffix agree, for example 1 gives "1 file"
        // and 0 or 3 give "0 files" and "3 files".
        var fileCount = Run.DownloadedFiles.Count;

        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "flex items-center gap-2 px-4 py-3 border-b border-border bg-background");

        builder.OpenComponent<LucideIcon>(2);
        builder.AddComponentParameter(3, "Name", "download");
        builder.AddComponentParameter(4, "Size", 14);
        builder.AddComponentParameter(5, "Class", "text-muted-foreground");
        builder.CloseComponent();

        builder.AddMarkupContent(6, "<span class=\"text-sm font-semibold truncate\">Downloads</span>");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "text-xs text-muted-foreground");
        builder.AddContent(9, fileCount);
        builder.AddContent(10, " file");
        builder.AddContent(11, fileCount == 1 ? "" : "s");
        builder.CloseElement();

        builder.OpenComponent<BbButton>(12);
        builder.AddComponentParameter(13, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(14, "Size", ButtonSize.Small);
        builder.AddComponentParameter(15, "Class", "ml-auto");
        builder.AddComponentParameter(16, "title", "Open the downloads folder in the file manager");
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolderAsync));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(19);
            content.AddComponentParameter(20, "Name", "external-link");
            content.AddComponentParameter(21, "Size", 13);
            content.AddComponentParameter(22, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(23, "Open folder");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex-1 min-h-0 overflow-auto bg-background p-3");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "flex flex-col");
        builder.AddAttribute(28, "role", "list");
        builder.AddAttribute(29, "aria-label", "Downloaded files");

        // Every row reuses sequence numbers 30 to 40, so Blazor matches rows by position; an empty
        // list renders an empty list container.
        foreach (var file in Run.DownloadedFiles)
        {
            builder.OpenComponent<NavRow>(30);
            // Only the file name is shown, but the full path is what is passed to OnOpen.
            builder.AddComponentParameter(31, "Label", Path.GetFileName(file));
            builder.AddComponentParameter(32, "MonoLabel", true);
            builder.AddComponentParameter(33, "Icon", "file");
            builder.AddComponentParameter(34, "role", "listitem");
            builder.AddComponentParameter(35, "title", "Open this file");
            // The path is bound per row here, so a click opens that row's file rather than
            // whichever path the loop saw last.
            builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(file, OpenAsync)));
            builder.AddAttribute(37, "Trailing", (RenderFragment)(trailing =>
            {
                trailing.OpenComponent<LucideIcon>(38);
                trailing.AddComponentParameter(39, "Name", "external-link");
                trailing.AddComponentParameter(40, "Size", 12);
                trailing.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
