using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Models;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// The header chip for the open project: shows its name and opens a popover with its full
/// location, the project actions, and a switcher to the recent projects. Shows "No project"
/// while no project is open.
/// </summary>
public class ProjectPickerChip : ComponentBase, IDisposable
{
    private readonly LoopHandlers _loop = new();

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    private bool _open;

    /// <summary>
    /// Set when opening a project was denied OS access — hosts the reusable
    /// <see cref="FolderAccessDeniedDialog"/>.
    /// </summary>
    private string? _accessDenied;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders. Keep them as
    /// constants and unique within each builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbPopover>(0);
        builder.AddComponentParameter(1, "Open", (bool?)_open);
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, HandleOpenChanged));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(popover =>
        {
            popover.OpenComponent<BbPopoverTrigger>(4);
            popover.AddAttribute(5, "ChildContent", (RenderFragment)RenderTrigger);
            popover.CloseComponent();

            popover.OpenComponent<BbPopoverContent>(25);
            popover.AddComponentParameter(26, "Side", PopoverSide.Bottom);
            popover.AddComponentParameter(27, "Align", PopoverAlign.Start);
            popover.AddComponentParameter(28, "Offset", 6);
            popover.AddComponentParameter(29, "Class", "max-w-[calc(100vw-32px)] p-0 overflow-hidden");
            popover.AddComponentParameter(30, "style", "width: 460px");
            popover.AddAttribute(31, "ChildContent", (RenderFragment)RenderContent);
            popover.CloseComponent();
        }));
        builder.CloseComponent();

        // The dialog is a sibling of the popover rather than part of its content. This keeps it
        // independent of _open, which OpenRecentAsync has already set to false by the time access
        // is denied. Clearing _accessDenied on close passes null back as Folder.
        builder.OpenComponent<FolderAccessDeniedDialog>(108);
        builder.AddComponentParameter(109, "Folder", _accessDenied);
        builder.AddComponentParameter(110, "OnClose", EventCallback.Factory.Create(this, () => { _accessDenied = null; }));
        builder.CloseComponent();
    }

    private void RenderTrigger(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(6);
        builder.AddComponentParameter(7, "Variant", ButtonVariant.Outline);
        // The ring marks the trigger while the popover is open. It relies on _open being kept
        // current by HandleOpenChanged.
        builder.AddComponentParameter(8, "Class", "h-7 px-2.5 gap-2 text-xs font-medium max-w-[220px] " + (_open ? "ring-2 ring-ring/30" : ""));
        builder.AddComponentParameter(9, "title", "Project");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            // While a project is opening, the spinner and "Opening…" take the place of the folder
            // icon and name.
            if (Project.State == ProjectState.Opening)
            {
                content.OpenComponent<BbSpinner>(11);
                content.AddComponentParameter(12, "Size", SpinnerSize.Small);
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<LucideIcon>(13);
                content.AddComponentParameter(14, "Name", "folder");
                content.AddComponentParameter(15, "Size", 13);
                content.CloseComponent();
            }

            content.OpenElement(16, "span");
            content.AddAttribute(17, "class", "overflow-hidden text-ellipsis whitespace-nowrap");
            // Falls back to "No project" only when no project is opening and Current is null.
            content.AddContent(18, Project.State != ProjectState.Opening ? Project.Current?.Name ?? "No project" : "Opening…");
            content.CloseElement();

            content.OpenComponent<LucideIcon>(20);
            content.AddComponentParameter(21, "Name", "chevron-down");
            content.AddComponentParameter(22, "Size", 11);
            content.AddComponentParameter(23, "Class", "opacity-60 shrink-0");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        var current = Project.Current;
        if (current is not null)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "p-3 flex flex-col gap-3 border-b border-border");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "flex items-center gap-3");
            builder.OpenComponent<LucideIcon>(36);
            builder.AddComponentParameter(37, "Name", "folder");
            builder.AddComponentParameter(38, "Size", 20);
            builder.AddComponentParameter(39, "Class", "shrink-0 text-primary");
            builder.CloseComponent();
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "flex-1 min-w-0");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "text-xs font-semibold truncate");
            builder.AddContent(45, current.Name);
            builder.CloseElement();
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "text-xs font-mono truncate text-muted-foreground");
            builder.AddAttribute(49, "title", current.FullPath);
            builder.AddContent(50, current.FullPath);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "grid grid-cols-3 gap-2");

            builder.OpenComponent<BbButton>(54);
            builder.AddComponentParameter(55, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(56, "Class", "h-auto flex-col items-start gap-2 p-3 text-left whitespace-normal");
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenApplyUpdate));
            builder.AddAttribute(58, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(59);
                button.AddComponentParameter(60, "Name", "download");
                button.AddComponentParameter(61, "Size", 18);
                button.AddComponentParameter(62, "Class", "text-primary");
                button.CloseComponent();
                button.AddMarkupContent(64, "<span class=\"flex flex-col gap-0.5\"><span class=\"text-xs font-semibold\">Apply update</span>\n                            <span class=\"text-xs font-normal text-muted-foreground\">From a ZIP file</span></span>");
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(66);
            builder.AddComponentParameter(67, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(68, "Class", "h-auto flex-col items-start gap-2 p-3 text-left whitespace-normal");
            builder.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExport));
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(71);
                button.AddComponentParameter(72, "Name", "upload");
                button.AddComponentParameter(73, "Size", 18);
                button.AddComponentParameter(74, "Class", "text-primary");
                button.CloseComponent();
                button.AddMarkupContent(76, "<span class=\"flex flex-col gap-0.5\"><span class=\"text-xs font-semibold\">Export project</span>\n                            <span class=\"text-xs font-normal text-muted-foreground\">As a ZIP to share</span></span>");
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(78);
            builder.AddComponentParameter(79, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(80, "Class", "h-auto flex-col items-start gap-2 p-3 text-left whitespace-normal");
            builder.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseProject));
            builder.AddAttribute(82, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(83);
                button.AddComponentParameter(84, "Name", "circle-x");
                button.AddComponentParameter(85, "Size", 18);
                button.AddComponentParameter(86, "Class", "text-destructive");
                button.CloseComponent();
                button.AddMarkupContent(88, "<span class=\"flex flex-col gap-0.5\"><span class=\"text-xs font-semibold text-destructive\">Close project</span>\n                            <span class=\"text-xs font-normal text-muted-foreground\">Back to the start</span></span>");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Leaves the open project out of the switcher by comparing paths case-insensitively. With
        // no project open, every recent is listed.
        var others = Project.Recents
            .Where(r => Project.Current is null
                || !string.Equals(r.FullPath, Project.Current.FullPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "p-2 flex flex-col gap-0.5");
        builder.OpenComponent<GroupHeading>(91);
        builder.AddComponentParameter(92, "Class", "px-2");
        builder.AddComponentParameter(93, "Text", Project.Current is null ? "Recent projects" : "Switch to a recent project");
        builder.CloseComponent();

        // Each iteration reuses the same sequence numbers, which is valid because they stand for
        // one source position inside the loop.
        foreach (var recent in others)
        {
            builder.OpenComponent<NavRow>(94);
            builder.AddComponentParameter(95, "Label", recent.Name);
            builder.AddComponentParameter(96, "Icon", "folder");
            builder.AddComponentParameter(97, "title", recent.FullPath);
            // Rows stay clickable while muted. OpenRecentAsync drops those clicks.
            builder.AddComponentParameter(98, "Muted", Project.State == ProjectState.Opening);
            builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(
                this,
                _loop.For<RecentProject, MouseEventArgs>(recent, OpenRecentClickAsync)));
            builder.AddAttribute(100, "Trailing", (RenderFragment)(trailing =>
            {
                trailing.OpenElement(101, "span");
                trailing.AddAttribute(102, "class", "text-xs text-muted-foreground shrink-0");
                trailing.AddContent(103, RelativeTime(recent.LastOpenedAt));
                trailing.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The empty-state message depends on whether a project is open, since "other" only makes
        // sense when one is.
        if (others.Count == 0)
        {
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "px-2 py-3 text-sm text-muted-foreground");
            builder.AddContent(106, Project.Current is null ? "No recent projects. Open or create one on the start screen." : "No other recent projects.");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnProjectChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Keeps _open in step with the popover's own open and close, so the trigger ring and the next
    /// render match what is shown.
    /// </summary>
    private void HandleOpenChanged(bool open) => _open = open;

    // The chip's update/export actions navigate to the flow pages (which return here afterwards,
    // via the `return` query).
    private void OpenApplyUpdate() => OpenFlow("/project/update");

    private void OpenExport() => OpenFlow("/project/export");

    private void OpenFlow(string path)
    {
        // Closes the popover first so it is not still open if this component stays rendered after
        // the navigation.
        _open = false;

        // A root-absolute local URI of the current page, passed along as the return target.
        var here = "/" + Navigation.ToBaseRelativePath(Navigation.Uri);
        Navigation.NavigateTo(
            path + ProjectFlowReturn.Query(here),
            forceLoad: false,
            replace: false);
    }

    private Task OpenRecentClickAsync(RecentProject r, MouseEventArgs a) => OpenRecentAsync(r);

    /// <summary>
    /// Ignores clicks while any open is in progress. The rows are only muted, not disabled, so this
    /// guard is what prevents overlapping OpenAsync calls.
    /// </summary>
    private async Task OpenRecentAsync(RecentProject r)
    {
        if (Project.State == ProjectState.Opening)
        {
            return;
        }

        // The popover is closed before the await, so it is already gone while the open runs and
        // when any dialog or toast appears.
        _open = false;
        try
        {
            // Silent switch — no file picker, no confirmation.
            await Project.OpenAsync(r.FullPath);
            // Reads Current after OpenAsync has returned, so the toast names the project that is
            // now open.
            Toast.Success("Opened " + Project.Current?.Name);
        }
        // Access-denied recents: the reusable dialog offers retrying the grant here.
        catch (ProjectOperationException ex) when (ex.IsAccessDenied)
        {
            _accessDenied = ex.Folder;
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, "Couldn't open project");
        }
    }

    private void CloseProject()
    {
        _open = false;
        // The name is read before Close so the toast can still name the project that was open.
        // Nothing is toasted if no project was open.
        var name = Project.Current?.Name;
        Project.Close(); // the Changed handler re-renders.
        if (name is not null)
        {
            Toast.Info("Closed " + name);
        }
    }

    // Abbreviated relative age for a recent project's last-opened timestamp (UTC).
    private static string RelativeTime(DateTimeOffset utc)
    {
        var diff = DateTimeOffset.UtcNow - utc;
        if (diff.TotalSeconds < 60)
        {
            return "just now";
        }

        if (diff.TotalMinutes < 60)
        {
            return $"{(int)diff.TotalMinutes}m ago";
        }

        if (diff.TotalHours < 24)
        {
            return $"{(int)diff.TotalHours}h ago";
        }

        return diff.TotalDays < 7 ? $"{(int)diff.TotalDays}d ago" : utc.ToLocalTime().ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Unsubscribes so that Project's event stops holding this component and cannot re-render it
    /// after disposal.
    /// </summary>
    public void Dispose() => Project.Changed -= OnProjectChanged;
}
