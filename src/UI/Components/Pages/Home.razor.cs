#nullable enable
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Models;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Pages;

/// <summary>
/// The project start screen, shown when no project is open.
/// A welcome with the recents and templates when there's history; a full start layout on first run.
/// </summary>
#pragma warning disable SA1649 // File name should match first type name

[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WelcomeVideo WelcomeVideo { get; set; } = default!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;

    /// <summary>
    /// Builds a click handler for each row or tile, bound to that iteration's item.
    /// </summary>
    private readonly LoopHandlers _loop = new();
    private string _search = "";

    // The number of recents from which a search box is offered over the list.
    private const int SearchFrom = 4;

    // A row's branch is read once and kept rather than re-read on every render.
    private readonly Dictionary<string, string?> _branches = new(StringComparer.Ordinal);
    private string? _notAProject;
    private string? _accessDenied;
    private bool _videoOpen;

    private bool Busy => Project.State == ProjectState.Busy;

    /// <summary>
    /// A blank or whitespace-only search returns the manager's own list. Otherwise a new list holds
    /// the recents whose name or path contains the text, ignoring case. For example, "shop" matches
    /// a name "Shop" or a path ending in "ShopFront". Each read filters again.
    /// </summary>
    private IReadOnlyList<RecentProject> FilteredRecents
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_search))
            {
                return Project.Recents;
            }
            var list = new List<RecentProject>();
            list.AddRange(Project.Recents.Where(r =>
                r.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                || r.FullPath.Contains(_search, StringComparison.OrdinalIgnoreCase)));
            return list;
        }
    }

    private string? BranchOf(RecentProject r)
    {
        // A folder with no branch is cached as null too. TryGetValue still finds the key, so that
        // folder is not re-read on every render. Keys are ordinal, so paths differing only in case
        // are separate entries.
        if (!_branches.TryGetValue(r.FullPath, out var branch))
        {
            _branches[r.FullPath] = branch = StartScreenText.GitBranch(r.FullPath);
        }
        return branch;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "BridaVan Desktop")));
        builder.CloseComponent();

        builder.OpenComponent<CenteredStage>(2);
        builder.AddComponentParameter(3, "Width", StageWidth.Wide);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderStage);
        builder.CloseComponent();
    }

    private void RenderStage(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-start w-full flex flex-col gap-8");

        // The layout depends on whether there are any recents. When ReloadRecentsAsync fills an
        // empty list, the next render switches from first run to returning. The two regions give
        // each layout its own sequence numbers, so the renderer does not diff one against the
        // other.
        if (Project.Recents.Count == 0)
        {
            builder.OpenRegion(2);
            RenderFirstRun(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(3);
            RenderReturning(builder);
            builder.CloseRegion();
        }

        // These dialogs are always in the tree. The field passed in decides what they show, and
        // their callbacks reset that field to null or false.
        builder.OpenComponent<NotAProjectDialog>(4);
        builder.AddComponentParameter(5, "Folder", _notAProject);
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create(this, SetUpNotAProjectAsync));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, () => _notAProject = null));
        builder.CloseComponent();

        builder.OpenComponent<FolderAccessDeniedDialog>(8);
        builder.AddComponentParameter(9, "Folder", _accessDenied);
        builder.AddComponentParameter(10, "OnClose", EventCallback.Factory.Create(this, () => _accessDenied = null));
        builder.CloseComponent();

        builder.OpenComponent<WelcomeVideoDialog>(11);
        builder.AddComponentParameter(12, "Open", _videoOpen);
        builder.AddComponentParameter(13, "OnClose", EventCallback.Factory.Create(this, () => _videoOpen = false));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderFirstRun(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CardTitle>(0);
        builder.AddComponentParameter(1, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(2, "Level", 1);
        builder.AddComponentParameter(3, "Eyebrow", "Welcome to BridaVan Desktop");
        builder.AddComponentParameter(4, "Text", "Start a project");
        builder.AddComponentParameter(5, "Sentence", "A project is a folder with your tests, rules and device setup. Pick how you want to begin.");
        builder.CloseComponent();

        builder.OpenComponent<TileGrid>(6);
        builder.AddComponentParameter(7, "AriaLabel", "Ways to start");
        builder.AddComponentParameter(8, "MinWidth", TileWidth.Compact);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(tiles =>
        {
            tiles.OpenComponent<ActionTile>(0);
            tiles.AddComponentParameter(1, "Primary", true);
            tiles.AddComponentParameter(2, "Stacked", true);
            tiles.AddComponentParameter(3, "Icon", "folder-open");
            // Busy comes from the project's state. Every start action is disabled while an open or
            // setup is in progress, and this tile also shows its busy look.
            tiles.AddComponentParameter(4, "Busy", Busy);
            tiles.AddComponentParameter(5, "Disabled", Busy);
            tiles.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, OpenFolderAsync));
            tiles.AddComponentParameter(7, "Title", Busy ? "Opening…" : "Open existing project");
            tiles.AddComponentParameter(8, "Description", "An existing BridaVan project, or any folder you want to turn into one.");
            tiles.CloseComponent();

            tiles.OpenComponent<ActionTile>(9);
            tiles.AddComponentParameter(10, "Stacked", true);
            tiles.AddComponentParameter(11, "Icon", "layout-grid");
            tiles.AddComponentParameter(12, "Disabled", Busy);
            tiles.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create(this, OpenTemplateChooser));
            tiles.AddComponentParameter(14, "Title", "Start from a template");
            tiles.AddComponentParameter(15, "Description", "A blank project ready to fill in, or First steps with a guided tour.");
            tiles.CloseComponent();

            tiles.OpenComponent<ActionTile>(16);
            tiles.AddComponentParameter(17, "Stacked", true);
            tiles.AddComponentParameter(18, "Icon", "git-branch");
            tiles.AddComponentParameter(19, "Disabled", Busy);
            tiles.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create(this, OpenClone));
            tiles.AddComponentParameter(21, "Title", "Clone from Git");
            tiles.AddComponentParameter(22, "Description", "Get your team's project from GitHub, GitLab or Azure DevOps.");
            tiles.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<TileGrid>(10);
        builder.AddComponentParameter(11, "AriaLabel", "Getting started");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(tiles =>
        {
            // The video tile is optional. The docs tile keeps sequence number 5 either way, so its
            // frame lines up whether or not the video tile is present.
            if (WelcomeVideo.IsOffered)
            {
                tiles.OpenComponent<ActionTile>(0);
                tiles.AddComponentParameter(1, "Icon", "play");
                tiles.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, OpenVideo));
                tiles.AddComponentParameter(3, "Title", "Watch the 2-minute quick start");
                tiles.AddComponentParameter(4, "Description", "From an empty project to a first passing test");
                tiles.CloseComponent();
            }

            tiles.OpenComponent<ActionTile>(5);
            tiles.AddComponentParameter(6, "Icon", "book-open");
            tiles.AddComponentParameter(7, "Href", "https://docs.vendor.example/docs/projects");
            tiles.AddComponentParameter(8, "External", true);
            tiles.AddComponentParameter(9, "Title", "What's in a project?");
            tiles.AddComponentParameter(10, "Description", "Tests, rules, UI information, setup and teardown");
            tiles.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderReturning(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col gap-5");

        builder.OpenComponent<CardTitle>(2);
        builder.AddComponentParameter(3, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(4, "Level", 1);
        builder.AddComponentParameter(5, "Text", "Welcome back");
        builder.AddComponentParameter(6, "Sentence", "Pick up where you left off, or start something new.");
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex flex-wrap items-center gap-2");

        builder.OpenComponent<BusyButton>(9);
        builder.AddComponentParameter(10, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(11, "Disabled", Busy);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create(this, OpenFolderAsync));
        builder.AddComponentParameter(13, "BusyText", "Opening…");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "folder-open");
            content.AddComponentParameter(2, "Size", 15);
            content.AddComponentParameter(3, "Class", "mr-2");
            content.CloseComponent();
            content.AddContent(4, "Open existing project");
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(15);
        builder.AddComponentParameter(16, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(17, "Disabled", Busy);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTemplateChooser));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "layout-grid");
            content.AddComponentParameter(2, "Size", 15);
            content.AddComponentParameter(3, "Class", "mr-2 text-primary");
            content.CloseComponent();
            content.AddContent(4, "New from template");
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(20);
        builder.AddComponentParameter(21, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(22, "Disabled", Busy);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenClone));
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "git-branch");
            content.AddComponentParameter(2, "Size", 15);
            content.AddComponentParameter(3, "Class", "mr-2 text-primary");
            content.CloseComponent();
            content.AddContent(4, "Clone from Git");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<Section>(25);
        builder.AddComponentParameter(26, "Title", "Recent projects");
        builder.AddAttribute(27, "Actions", (RenderFragment)(actions =>
        {
            // The search box appears only from SearchFrom recents upward; with 4 or more, a box is
            // shown, and with 3, none is.
            if (Project.Recents.Count >= SearchFrom)
            {
                actions.OpenComponent<BbInput>(0);
                actions.AddComponentParameter(1, "Type", InputType.Search);
                actions.AddComponentParameter(2, "AriaLabel", "Find a recent project");
                actions.AddComponentParameter(3, "Placeholder", "Find a recent project");
                actions.AddComponentParameter(4, "Class", "w-full sm:w-64");
                actions.AddComponentParameter(5, "Value", _search);
                actions.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, SetSearch));
                // Immediate updates filter on every keystroke instead of waiting for the input to
                // lose focus.
                actions.AddComponentParameter(7, "UpdateTiming", UpdateTiming.Immediate);
                actions.CloseComponent();
            }
        }));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)RenderRecents);
        builder.CloseComponent();

        builder.OpenComponent<Section>(29);
        builder.AddComponentParameter(30, "Title", "Start from a template");
        builder.AddAttribute(31, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<TextLink>(0);
            actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTemplateChooser));
            actions.AddComponentParameter(2, "Disabled", Busy);
            actions.AddAttribute(3, "ChildContent", (RenderFragment)(link => link.AddContent(0, "See all templates")));
            actions.CloseComponent();
        }));
        builder.AddAttribute(32, "ChildContent", (RenderFragment)RenderTemplates);
        builder.CloseComponent();
    }

    private void RenderRecents(RenderTreeBuilder builder)
    {
        // Recents is never empty here, because an empty list takes the first-run layout, so this
        // branch is only reached when a non-blank search matches nothing and the message always
        // quotes real text.
        if (FilteredRecents.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "text-sm text-muted-foreground");
            builder.AddContent(2, "No recent project matches \"");
            builder.AddContent(3, _search);
            builder.AddContent(4, "\".");
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<ItemList>(5);
        builder.AddComponentParameter(6, "AriaLabel", "Recent projects");
        builder.AddComponentParameter(7, "Class", "bridavan-start-recents");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(rows =>
        {
            foreach (var r in FilteredRecents)
            {
                // The branch is read outside the Status fragment, so the fragment captures a value
                // instead of calling BranchOf when it renders.
                var branch = BranchOf(r);
                rows.OpenComponent<ItemRow>(0);
                rows.AddComponentParameter(1, "Title", r.Name);
                rows.AddComponentParameter(2, "Subtitle", r.FullPath);
                rows.AddComponentParameter(3, "MonoSubtitle", true);
                rows.AddComponentParameter(4, "Icon", "folder");
                rows.AddComponentParameter(5, "OnSelect", EventCallback.Factory.Create(this, _loop.For(r, OpenRecentAsync)));
                rows.AddComponentParameter(6, "Disabled", Busy);
                rows.AddAttribute(7, "Status", (RenderFragment)(status =>
                {
                    status.OpenElement(0, "span");
                    status.AddAttribute(1, "class", "flex items-center gap-2 text-xs text-muted-foreground");
                    if (branch is not null)
                    {
                        status.OpenElement(2, "span");
                        status.AddAttribute(3, "class", "inline-flex items-center gap-1");
                        status.AddAttribute(4, "title", "Git branch");
                        status.OpenComponent<LucideIcon>(5);
                        status.AddComponentParameter(6, "Name", "git-branch");
                        status.AddComponentParameter(7, "Size", 12);
                        status.CloseComponent();
                        status.AddContent(8, branch);
                        status.CloseElement();
                    }
                    status.OpenElement(9, "span");
                    // The age is computed against the clock at render time and does not change
                    // until the next render.
                    status.AddContent(10, StartScreenText.Ago(r.LastOpenedAt, DateTimeOffset.UtcNow));
                    status.CloseElement();
                    status.CloseElement();
                }));
                rows.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderTemplates(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TileGrid>(0);
        builder.AddComponentParameter(1, "AriaLabel", "Templates");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tiles =>
        {
            foreach (var template in ProjectTemplate.All)
            {
                tiles.OpenComponent<ActionTile>(0);
                tiles.AddComponentParameter(1, "Icon", template.Icon);
                tiles.AddComponentParameter(2, "Title", template.Name);
                tiles.AddComponentParameter(3, "Description", template.Description);
                tiles.AddComponentParameter(4, "Disabled", Busy);
                tiles.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create(this, _loop.For(template, OpenTemplateAt)));
                tiles.AddAttribute(6, "Badge", (RenderFragment)(slot =>
                {
                    // Templates without a badge leave the slot empty.
                    if (template.Badge is { } badge)
                    {
                        slot.OpenComponent<BbBadge>(0);
                        slot.AddComponentParameter(1, "Variant", BadgeVariant.Secondary);
                        slot.AddAttribute(2, "data-template-badge", true);
                        slot.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, badge)));
                        slot.CloseComponent();
                    }
                }));
                tiles.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // If mounting found a project already in hand, head to the dashboard rather than
        // painting one screen only to leave it, and without putting the empty start screen into
        // the history Back returns through.
        if (Project.Current is not null)
        {
            Nav.NavigateTo("/dashboard", replace: true);
            return;
        }

        // Subscribed only when the page stays. Dispose still unsubscribes unconditionally, which
        // is harmless because removing a handler that was never added does nothing.
        Project.Changed += OnProjectChanged;
    }

    protected override Task OnInitializedAsync()
        // With no project in hand, reload the recents; the screen renders what it already has meanwhile.
        => Project.Current is not null ? Task.CompletedTask : Project.ReloadRecentsAsync();

    /// <summary>
    /// InvokeAsync moves the work onto the component's dispatcher, since Changed may be raised
    /// outside it. Unlike the mount-time redirect, this navigation keeps the start screen in
    /// history, so Back returns to it.
    /// </summary>
    private void OnProjectChanged() => InvokeAsync(() =>
    {
        if (Project.Current is not null)
        {
            Nav.NavigateTo("/dashboard", replace: false);
        }
        else
        {
            StateHasChanged();
        }
    });

    /// <summary>
    /// A null value from the input is stored as an empty string, so the filter and the message
    /// never see null.
    /// </summary>
    private void SetSearch(string value) => _search = value ?? "";

    private void OpenVideo() => _videoOpen = true;

    /// <summary>
    /// The clone flow is its own page rather than a dialog.
    /// </summary>
    private void OpenClone() => Nav.NavigateTo("/project/clone");

    private void OpenTemplateChooser() => Nav.NavigateTo("/project/new");

    /// <summary>
    /// The template's Kind is passed in the query string for the new-project page.
    /// </summary>
    private void OpenTemplateAt(ProjectTemplate template)
        => Nav.NavigateTo($"/project/new?template={template.Kind}");

    private async Task OpenFolderAsync()
    {
        var picked = await FolderPicker.PickFolderAsync("Open project folder", Project.SuggestedInitialDirectory());
        // An empty result is handled like a cancel.
        if (string.IsNullOrEmpty(picked))
        {
            return; // picker cancelled
        }
        // Readability is checked before NeedsSetUp, so an unreadable folder shows the access
        // dialog rather than being offered for setup as a non-project.
        if (FolderAccess.Probe(picked) == FolderAccess.State.Denied)
        {
            _accessDenied = picked;
            return;
        }
        // A readable folder that still needs setup goes to the confirmation dialog; only folders
        // that need no setup are opened directly.
        if (ProjectCreation.NeedsSetUp(picked))
        {
            _notAProject = picked;
            return;
        }
        await OpenPathAsync(picked);
    }

    /// <summary>Set up the folder the user accepted as a project and open it.</summary>
    private async Task SetUpNotAProjectAsync()
    {
        if (_notAProject is not { } folder)
        {
            return;
        }
        // Cleared before the await so the dialog closes while setup runs. A second confirm then
        // finds null and returns instead of setting up the folder twice.
        _notAProject = null;
        try
        {
            await Project.SetUpAndOpenAsync(folder);
            Toast.Success($"Set up {Project.Current?.Name} as an BridaVan project");
        }
        catch (ProjectOperationException ex) when (ex.IsAccessDenied)
        {
            _accessDenied = ex.Folder;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't set up the project");
        }
    }

    /// <summary>
    /// Selection is ignored while an operation runs, in addition to the row being rendered
    /// disabled.
    /// </summary>
    private Task OpenRecentAsync(RecentProject r) => Busy ? Task.CompletedTask : OpenPathAsync(r.FullPath);

    private async Task OpenPathAsync(string path)
    {
        try
        {
            await Project.OpenAsync(path);
            Toast.Success($"Opened {Project.Current?.Name}");
        }
        catch (ProjectOperationException ex) when (ex.IsAccessDenied)
        {
            _accessDenied = ex.Folder;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't open project");
        }
    }

    public void Dispose() => Project.Changed -= OnProjectChanged;
}
#pragma warning restore SA1649
