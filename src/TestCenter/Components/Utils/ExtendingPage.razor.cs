using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Settings-page frame: section tabs, a header, then either the page body or, when a project is
/// required and none is open, an empty state pointing to the project picker.
/// </summary>
public class ExtendingPage : ComponentBase, IDisposable
{
    #pragma warning disable S3442
    /// <summary>
    /// The explicit parameterless constructor is kept because Blazor creates components through it.
    /// </summary>
    public ExtendingPage() { }
    #pragma warning restore S3442
    [Parameter, EditorRequired]
    public string Section { get; set; } = "";

    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [Parameter]
    public string? Description { get; set; }

    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Parameter]
    public IReadOnlyList<PageAction> SecondaryActions { get; set; } = Array.Empty<PageAction>();

    /// <summary>
    /// Defaults to true, so a page shows the no-project notice unless it opts out.
    /// </summary>
    [Parameter]
    public bool RequiresProject { get; set; } = true;

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Inject] private ProjectManager Project { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match nodes across renders;
    /// keep them unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col h-full overflow-hidden");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex-1 overflow-y-auto");
        builder.OpenComponent<PageColumn>(4);
        builder.AddComponentParameter(5, "Class", Class);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(column =>
        {
            column.OpenComponent<UtilsTabs>(7);
            column.AddComponentParameter(8, "Active", Section);
            column.CloseComponent();
            column.AddMarkupContent(9, "\n            ");
            column.OpenComponent<PageHeader>(10);
            column.AddComponentParameter(11, "Title", Title);
            column.AddComponentParameter(12, "Description", Description);
            column.AddComponentParameter(13, "Actions", Actions);
            column.AddComponentParameter(14, "SecondaryActions", SecondaryActions);
            column.CloseComponent();

            // Checked on every render, so switching projects flips between body and empty state
            // without reloading the page.
            if (RequiresProject && Project.Current == null)
            {
                // Section ops deep-link into a project; the pointer to open one
                // lives here in one place instead of on every page and form.
                column.OpenComponent<BbEmpty>(15);
                column.AddComponentParameter(16, "Title", "No project open");
                column.AddComponentParameter(17, "Description", "Extending sets up the open project's tools, connections and agent behaviour. Open a project first.");
                column.AddAttribute(18, "Icon", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<LucideIcon>(19);
                    icon.AddComponentParameter(20, "Name", "folder-open");
                    icon.AddComponentParameter(21, "Size", 28);
                    icon.CloseComponent();
                }));
                column.AddAttribute(22, "ChildContent", (RenderFragment)(empty =>
                {
                    empty.OpenComponent<BbButton>(23);
                    empty.AddComponentParameter(24, "Href", "/");
                    empty.AddAttribute(25, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddContent(26, "Open project");
                    }));
                    empty.CloseComponent();
                }));
                column.CloseComponent();
            }
            else
            {
                // With RequiresProject false, the body renders even when no project is open, so it
                // has to cope with a null current project.
                column.AddContent(27, ChildContent);
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to project switches so the frame re-renders; Dispose must unsubscribe, or the
    /// component stays reachable from the project manager.
    /// </summary>
    protected override void OnInitialized() => ((IProjectScope)Project).Changed += OnProjectSwitched;

    /// <summary>
    /// The event may fire off the renderer's thread, so StateHasChanged is marshalled through
    /// InvokeAsync; the returned task is discarded on purpose.
    /// </summary>
    private void OnProjectSwitched() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => ((IProjectScope)Project).Changed -= OnProjectSwitched;
}
