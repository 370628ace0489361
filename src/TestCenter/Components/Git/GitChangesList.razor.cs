using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Git;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Git;

/// <summary>
/// A flat, full-path list of the working tree's changes, sorted by path. Files only: nothing
/// that stages or discards.
/// </summary>
public class GitChangesList : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyDictionary<string, GitFileState> Files { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GroupHeading>(0);
        builder.AddComponentParameter(1, "Text", "Changes");
        builder.AddComponentParameter(2, "Class", "px-3 pt-2 pb-1");
        builder.CloseComponent();

        // An empty dictionary renders only the heading and a one-line clean-tree note, with no
        // scrolling container.
        if (Files.Count == 0)
        {
            builder.AddMarkupContent(3, "<div class=\"px-3 pb-2 text-sm text-muted-foreground\">No changes — working tree clean.</div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "px-3 pb-2 max-h-56 overflow-auto flex flex-col gap-0.5");
        // Paths are ordered case-insensitively, so "a.txt" and "B.txt" sort together regardless of
        // case; the dictionary's own order is never relied on.
        foreach (var file in Files.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex items-center gap-2 text-xs");

            builder.OpenElement(8, "span");
            // The letter's colour class and tooltip both come from the state, so the full state
            // name is available on hover beside the single letter.
            builder.AddAttribute(9, "class", "w-3 shrink-0 text-center font-semibold " + GitStateUi.TextClass(file.Value));
            builder.AddAttribute(10, "title", file.Value.ToString());
            builder.AddContent(11, GitStateUi.Letter(file.Value));
            builder.CloseElement();

            builder.AddMarkupContent(12, "\n                ");

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "font-mono truncate text-foreground");
            // The full path goes in the tooltip because the visible text truncates long paths.
            builder.AddAttribute(15, "title", file.Key);
            builder.AddContent(16, file.Key);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
