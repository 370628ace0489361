using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Git;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Side-panel tree over a project folder. Expansion, marks, anchor, target folder, rename and drag
/// state are all keyed by relative path, so every rename, move or delete must remap or forget those
/// paths.
/// </summary>
public class FileTree : ComponentBase
{
    /// <summary>
    /// Window in which a blur right after focusing the rename input refocuses it instead of
    /// committing.
    /// </summary>
    private const int RenameFocusGuardMs = 400;

    private static readonly RenderFragment MenuSeparator = builder =>
    {
        builder.OpenComponent<ContextMenuSeparator>(0);
        builder.CloseComponent();
    };

    /// <summary>
    /// Marked rows by relative path, compared ordinally.
    /// </summary>
    private readonly HashSet<string> _marked = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced on each render while a query is set.
    /// </summary>
    private HashSet<string> _searchExpanded = [];
    private IReadOnlyList<string> _dragSources = [];
    private string? _query;
    private string? _renamingId;
    private string _renameDraft = string.Empty;
    private ElementReference _renameInputRef;
    private bool _renameFocusPending;
    private long _renameFocusedAt;
    private string? _dragOverTarget;
    private string? _activeFolder;
    private string? _lastSeenActivePath;
    private bool _selectionCleared;
    private string? _markAnchor;
    private DeleteRequest? _pendingDelete;
    private string? _lastScrolledActive;
    private bool _isMac;
    private bool _ctxOpen;
    private double _ctxX;
    private double _ctxY;
    private Node? _ctxNode;

    [Parameter]
    [EditorRequired]
    public Folder Root { get; set; } = default!;

    [Parameter]
    public string? ActivePath { get; set; }

    [Parameter]
    public EventCallback<File> OnFileOpen { get; set; }

    [Parameter]
    public EventCallback<(string, string)> OnPathChanged { get; set; }

    [Parameter]
    public EventCallback<string> OnPathDeleted { get; set; }

    [Parameter]
    public string? NewFileContent { get; set; }

    [Parameter]
    public string? FileIcon { get; set; }

    [Parameter]
    public EventCallback<(Node, string)> OnRunRequested { get; set; }

    [Parameter]
    public IReadOnlyList<(string Id, string Label, string Icon)>? RunProfiles { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, string>? QuickCreateFiles { get; set; }

    [Parameter]
    public string? ForgeHref { get; set; }

    [Parameter]
    public bool AllowCopyPaste { get; set; }

    [Parameter]
    public string SearchPlaceholder { get; set; } = "Find file…";

    [Parameter]
    public string DefaultExtension { get; set; } = ".md";

    [Parameter]
    public string NewFileBaseName { get; set; } = "new_test";

    [Parameter]
    public string ForgeLabel { get; set; } = "Forge a test";

    [Inject]
    private TimeProvider Clock { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private FileTreeState TreeState { get; set; } = default!;

    [Inject]
    private ProjectManager ProjectManager { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private readonly LoopHandlers _loop = new();

    // The live instance of the root folder, falling back to the parameter when it can't be found.
    private Folder Live => Root.Root.Find(Root.RelativePath) as Folder ?? Root;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        (HashSet<string>? visible, HashSet<string>? searchExpanded) = ComputeFilter(Live);
        if (searchExpanded != null)
        {
            _searchExpanded = searchExpanded;
        }

        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "bridavan-tree-scroll flex flex-col min-h-0 h-full min-w-0 outline-none");
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleTreeKeyDownAsync));
        if (_marked.Count > 0)
        {
            builder.AddContent(4, SelectionBar());
        }
        else
        {
            builder.AddContent(5, Toolbar());
        }

        // Read once, so the dialog's Open, Title and Description agree within this render.
        DeleteRequest? pending = _pendingDelete;
        builder.OpenComponent<ConfirmDialog>(6);
        builder.AddComponentParameter(7, "Open", pending != null);
        builder.AddComponentParameter(8, "Title", pending != null ? DeleteTitle(pending) : "");
        builder.AddComponentParameter(9, "Description", pending != null ? DeleteDescription(pending) : null);
        builder.AddComponentParameter(10, "ConfirmText", "Delete");
        builder.AddComponentParameter(11, "Destructive", true);
        builder.AddComponentParameter(12, "Irreversible", true);
        builder.AddComponentParameter(13, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDeleteAsync));
        builder.AddComponentParameter(14, "OnCancel", EventCallback.Factory.Create(this, CancelDelete));
        builder.CloseComponent();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "bridavan-tree-scroll flex-1 py-1.5 px-1.5 min-h-0");
        builder.AddAttribute(17, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, HandleBlankPointerDown));
        builder.AddAttribute(18, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenContext(e, null)));
        // A right click on blank space opens the root menu instead of the browser's.
        builder.AddEventPreventDefaultAttribute(19, "oncontextmenu", true);
        // visible is null without a query, so the no-match message appears only when a query
        // matches nothing. The empty-folder message takes precedence over it.
        if (Live.Nodes.Count == 0)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "px-4 py-10 text-center text-xs text-muted-foreground");
            builder.AddContent(22, "The ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "font-mono");
            builder.AddContent(25, Live.Name + "/");
            builder.CloseElement();
            builder.AddContent(26, " folder is empty. Right-click here, or use the ");
            builder.AddMarkupContent(27, "<strong>+</strong>");
            builder.AddContent(28, " button above, to create your first file or folder.");
            builder.CloseElement();
        }
        else if (visible is { Count: 0 })
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "px-4 py-10 text-center text-xs text-muted-foreground");
            builder.AddContent(31, "No files match ");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "font-mono");
            builder.AddContent(34, "\"" + _query + "\"");
            builder.CloseElement();
            builder.AddContent(35, ".");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "bridavan-tree");
            builder.AddAttribute(38, "role", "tree");
            builder.AddContent(39, RenderNodes(Live.Nodes, visible, 0));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ContextMenu>(40);
        builder.AddComponentParameter(41, "Open", _ctxOpen);
        builder.AddComponentParameter(42, "X", _ctxX);
        builder.AddComponentParameter(43, "Y", _ctxY);
        builder.AddComponentParameter(44, "AriaLabel", "File actions");
        builder.AddComponentParameter(45, "OnClose", EventCallback.Factory.Create(this, CloseContext));
        builder.AddComponentParameter(46, "ChildContent", ContextItems());
        builder.CloseComponent();
    }

    // Toolbar shown while something is marked: clear, count, and the bulk run / copy / delete actions.
    private RenderFragment SelectionBar() => builder =>
    {
        int count = _marked.Count;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-chrome-row gap-2");
        builder.AddContent(2, ToolButton(ButtonVariant.Ghost, "Clear selection", "Clear selection", Click(ClearMarks), "x", 14, "shrink-0"));
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "text-xs font-medium tabular-nums whitespace-nowrap");
        builder.AddContent(5, $"{count} selected");
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "bridavan-chrome-row__actions");
        IReadOnlyList<(string Id, string Label, string Icon)>? profiles = RunProfiles;
        if (profiles is { Count: > 0 })
        {
            builder.AddContent(8, RunMarkedMenu(profiles, count));
        }

        if (AllowCopyPaste)
        {
            builder.AddContent(9, ToolButton(ButtonVariant.Outline, $"Copy {count} selected ({ShortcutHint("C")})", $"Copy {count} selected items", Click(CopyMarked), "copy", 13));
        }

        builder.AddContent(10, ToolButton(ButtonVariant.Outline, $"Delete {count} selected", $"Delete {count} selected items", Click(AskDeleteMarked), "trash", 13));
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment RunMarkedMenu(IReadOnlyList<(string Id, string Label, string Icon)> profiles, int count) => builder =>
    {
        builder.OpenComponent<BbDropdownMenu>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<BbDropdownMenuTrigger>(0);
            menu.AddComponentParameter(1, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbButton>(0);
                trigger.AddComponentParameter(1, "Variant", ButtonVariant.Default);
                trigger.AddComponentParameter(2, "Size", ButtonSize.IconSmall);
                trigger.AddComponentParameter(3, "title", $"Run {count} selected");
                trigger.AddComponentParameter(4, "AriaLabel", $"Run {count} selected tests");
                trigger.AddComponentParameter(5, "ChildContent", Icon("play", 13));
                trigger.CloseComponent();
            }));
            menu.CloseComponent();
            menu.OpenComponent<BbDropdownMenuContent>(2);
            menu.AddComponentParameter(3, "Side", PopoverSide.Bottom);
            menu.AddComponentParameter(4, "Align", PopoverAlign.End);
            menu.AddComponentParameter(5, "Offset", 6);
            menu.AddComponentParameter(6, "ChildContent", (RenderFragment)(items =>
            {
                foreach ((string Id, string Label, string Icon) profile in profiles)
                {
                    items.OpenComponent<BbDropdownMenuItem>(0);
                    items.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(profile.Id, RunMarkedAsync)));
                    items.AddComponentParameter(2, "ChildContent", IconText(profile.Icon, 13, profile.Label));
                    items.CloseComponent();
                }
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
    };

    // Toolbar shown with nothing marked: search box, collapse-all and the new-file split button.
    private RenderFragment Toolbar() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-chrome-row gap-1.5");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex-1 min-w-0 relative");
        builder.AddContent(4, Icon("search", 13, "absolute left-0 top-1/2 -translate-y-1/2 text-muted-foreground pointer-events-none z-10"));
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "search");
        builder.AddAttribute(7, "autocapitalize", "off");
        builder.AddAttribute(8, "autocorrect", "off");
        builder.AddAttribute(9, "spellcheck", "false");
        builder.AddAttribute(10, "autocomplete", "off");
        builder.AddAttribute(11, "class", "bridavan-tree-search block w-full h-8 pl-5 pr-1 text-xs border-0 rounded-none bg-transparent text-foreground outline-none");
        builder.AddAttribute(12, "placeholder", SearchPlaceholder);
        builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyDown));
        // Stopping propagation keeps Ctrl/Cmd+C/V in the search box away from the tree's
        // copy/paste handler.
        builder.AddEventStopPropagationAttribute(14, "onkeydown", true);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_query));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(17, ToolButton(ButtonVariant.Ghost, "Collapse all folders", "Collapse all folders", Click(CollapseAll), "chevrons-down-up", 15));

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "inline-flex");
        builder.AddAttribute(20, "title", CreateHint());
        builder.OpenComponent<BbSplitButton>(21);
        builder.AddComponentParameter(22, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(23, "Size", ButtonSize.Default);
        // TargetFolder is evaluated at click time here, while the aria label below uses the folder
        // at render time.
        builder.AddComponentParameter(24, "OnClick", Click(() => CreateFileAsync(TargetFolder(), DefaultExtension)));
        builder.AddComponentParameter(25, "AriaLabel", "New Markdown in " + TargetFolder().Name);
        builder.AddComponentParameter(26, "DropdownAriaLabel", "Other file types");
        builder.AddComponentParameter(27, "ChildContent", Icon("file-plus", 14));
        builder.AddComponentParameter(28, "DropdownContent", NewFileItems());
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment NewFileItems() => builder =>
    {
        if (ForgeHref != null)
        {
            // Copied to a local, so the handler navigates to the href rendered with it.
            string href = ForgeHref;
            builder.AddContent(0, SplitItem(Click(() => Nav.NavigateTo(href)), "hammer", ForgeLabel));
            builder.OpenComponent<BbSplitButtonSeparator>(1);
            builder.CloseComponent();
        }

        builder.AddContent(2, SplitItem(Click(() => CreateFileAsync(TargetFolder(), DefaultExtension)), "file-text", "New Markdown"));
        builder.AddContent(3, SplitItem(Click(() => CreateFileAsync(TargetFolder(), ".csv")), "file-code", "New CSV"));
        builder.OpenComponent<BbSplitButtonSeparator>(4);
        builder.CloseComponent();
        builder.AddContent(5, SplitItem(Click(() => CreateFolderAsync(TargetFolder())), "folder-plus", "New folder"));

        // Quick-create entries list only the names the current target folder lacks.
        List<KeyValuePair<string, string>>? missing = MissingConventionFiles(TargetFolder());
        if (missing is { Count: > 0 })
        {
            builder.OpenComponent<BbSplitButtonSeparator>(6);
            builder.CloseComponent();
            foreach ((string fileName, string template) in missing)
            {
                EventCallback<MouseEventArgs> onClick = EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    _loop.For<(string Name, string? Content)>((fileName, template), CreateNamedInTargetAsync));
                builder.AddContent(7, SplitItem(onClick, "file-text", "New " + fileName));
            }
        }
    };

    private static RenderFragment SplitItem(EventCallback<MouseEventArgs> onClick, string icon, string text) => builder =>
    {
        builder.OpenComponent<BbSplitButtonItem>(0);
        builder.AddComponentParameter(1, "OnClick", onClick);
        builder.AddComponentParameter(2, "ChildContent", IconText(icon, 14, text));
        builder.CloseComponent();
    };

    private static RenderFragment ToolButton(ButtonVariant variant, string title, string ariaLabel, EventCallback<MouseEventArgs> onClick, string icon, int iconSize, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Size", ButtonSize.IconSmall);
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }

        builder.AddComponentParameter(4, "title", title);
        builder.AddComponentParameter(5, "AriaLabel", ariaLabel);
        builder.AddComponentParameter(6, "OnClick", onClick);
        builder.AddComponentParameter(7, "ChildContent", Icon(icon, iconSize));
        builder.CloseComponent();
    };

    private static RenderFragment Icon(string name, int size, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        if (cssClass != null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }

        builder.CloseComponent();
    };

    private static RenderFragment IconText(string icon, int size, string text) => builder =>
    {
        builder.AddContent(0, Icon(icon, size, "mr-2"));
        builder.AddContent(1, text);
    };

    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// An empty or null query returns (null, null), meaning no filter. Example: query "log" over
    /// "a/b/login.md" gives visible {"a", "a/b", "a/b/login.md"} and expanded {"a", "a/b"}.
    /// </summary>
    private (HashSet<string>? Visible, HashSet<string>? Expanded) ComputeFilter(Folder root)
    {
        if (string.IsNullOrEmpty(_query))
        {
            return (null, null);
        }

        HashSet<string> visible = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> expanded = [];
        WalkFilter(root.Nodes, _query, visible, expanded);

        return (visible, expanded);

        // Returns whether anything under `nodes` matches; every ancestor of a match is kept and its folder expanded.
        bool WalkFilter(IReadOnlyList<Node> nodes, string query, HashSet<string> visible, HashSet<string> expanded)
        {
            bool any = false;
            foreach (Node node in nodes)
            {
                // A folder that matches only by its own name is shown collapsed, and its
                // non-matching children stay hidden.
                bool nameMatches = node.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
                bool childMatches = false;
                if (node is Folder folder)
                {
                    childMatches = WalkFilter(folder.Nodes, query, visible, expanded);
                }

                if (nameMatches || childMatches)
                {
                    visible.Add(node.RelativePath);
                    any = true;
                    if (childMatches)
                    {
                        expanded.Add(node.RelativePath);
                    }
                }
            }

            return any;
        }
    }

    // Escape inside the search box clears it.
    private void HandleSearchKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            _query = null;
        }
    }

    // Expansion state for this tree, stored in FileTreeState under TreeKey.
    private HashSet<string> Expanded
    {
        get => TreeState.Get(TreeKey);
        set => TreeState.Set(TreeKey, value);
    }

    /// <summary>
    /// The key combines page path, project root and folder path, so each page and subtree keeps its
    /// own expansion and clipboard.
    /// </summary>
    private string TreeKey => FileTreeState.KeyFor(PagePath, Root.Root.FullPath, Root.RelativePath);

    // The current page path without query, fragment or trailing slash.
    private string PagePath
    {
        get
        {
            // Example: "editor/tests/?tab=1#top" becomes "editor/tests", so query strings and
            // fragments don't split the stored expansion.
            string rel = Nav.ToBaseRelativePath(Nav.Uri);
            int cut = rel.IndexOfAny(['?', '#']);
            string trimmed = cut < 0 ? rel : rel[..cut];
            return trimmed.TrimEnd('/');
        }
    }

    // While a search filter is applied the tree is force-expanded over its matches (see ComputeFilter); that view
    // override never rewrites the stored expansion.
    private HashSet<string> EffectiveExpanded => string.IsNullOrEmpty(_query) ? Expanded : _searchExpanded;

    private async Task HandleSelectedAsync(string? value)
    {
        if (value == null)
        {
            return;
        }

        if (Live.Find(value) is File newFile)
        {
            await OnFileOpen.InvokeAsync(newFile);
        }
    }

    // Ctrl/Cmd or Shift toggle or extend the selection; a plain left click toggles a folder or opens a file.
    private Task RowPointerDownAsync(string nodeId, bool isFolder, PointerEventArgs e)
    {
        // Only the primary button acts here; right clicks go to the context-menu handler.
        if (e.Button != 0)
        {
            return Task.CompletedTask;
        }

        // Shift extends a range from the anchor; Ctrl or Cmd toggles a single row.
        if (e.ShiftKey || e.CtrlKey || e.MetaKey)
        {
            ToggleMark(nodeId, extend: e.ShiftKey);
            return Task.CompletedTask;
        }

        return ToggleOrOpenAsync(nodeId, isFolder);
    }

    // Runs every marked node still in the project with the chosen profile, in visible order.
    private async Task RunMarkedAsync(string profileId)
    {
        // Only marked rows that are currently visible run, in top-to-bottom order. Marked nodes
        // inside collapsed folders or hidden by the search filter are left out. The batch is
        // copied before ClearMarks empties the set.
        List<string> batch = [.. FlattenVisible().Where(_marked.Contains)];
        ClearMarks();
        foreach (string path in batch)
        {
            // Nodes can vanish while earlier runs are awaited; those are skipped silently.
            if (Live.Find(path) is { } node)
            {
                await OnRunRequested.InvokeAsync((node, profileId));
            }
        }
    }

    /// <summary>
    /// Falls back to the tree root when no folder is targeted or the targeted path no longer exists
    /// as a folder.
    /// </summary>
    private Folder TargetFolder()
        => _activeFolder != null && Live.Find(_activeFolder) is Folder folder ? folder : Live;

    private string CreateHint()
    {
        Folder target = TargetFolder();
        return "New file in " + target.Name + "/";
    }

    /// <summary>
    /// After a blank-area click, the open file is not highlighted until ActivePath changes or a row
    /// is clicked.
    /// </summary>
    private bool IsActiveRow(string nodeId)
        => !_selectionCleared && string.Equals(nodeId, ActivePath, StringComparison.Ordinal);

    protected override void OnParametersSet()
    {
        // Only a changed ActivePath re-arms the selection and the target folder.
        if (string.Equals(_lastSeenActivePath, ActivePath, StringComparison.Ordinal))
        {
            return;
        }

        // Clearing ActivePath leaves the target folder as it was.
        _lastSeenActivePath = ActivePath;
        _selectionCleared = false;
        if (!string.IsNullOrEmpty(ActivePath))
        {
            _activeFolder = ParentFolderPath(ActivePath);
        }
    }

    // A left click on empty space clears the selection and the target folder.
    private void HandleBlankPointerDown(PointerEventArgs e)
    {
        if (e.Button != 0)
        {
            return;
        }

        _selectionCleared = true;
        _activeFolder = null;
        ClearMarks();
    }

    private void CollapseAll()
    {
        Expanded = [];
    }

    /// <summary>
    /// "a/b/c.md" gives "a/b"; a path without a slash gives the tree root's own path.
    /// </summary>
    private string ParentFolderPath(string path)
    {
        int slash = path.LastIndexOf('/');
        return slash >= 0 ? path[..slash] : Live.RelativePath;
    }

    // A folder toggles its expansion and becomes the target folder; a file expands its whole ancestor chain and opens.
    private Task ToggleOrOpenAsync(string nodeId, bool isFolder)
    {
        _selectionCleared = false;

        if (!isFolder)
        {
            _activeFolder = ParentFolderPath(nodeId);

            // A copy is built and assigned back so the setter stores it in TreeState. It is
            // written only when an ancestor was actually added.
            HashSet<string> next = new(Expanded, StringComparer.Ordinal);
            bool changed = false;
            foreach (string ancestor in AncestorPaths(nodeId))
            {
                changed |= next.Add(ancestor);
            }

            if (changed)
            {
                Expanded = next;
            }

            return HandleSelectedAsync(nodeId);
        }

        _activeFolder = nodeId;
        HashSet<string> toggled = new(Expanded, StringComparer.Ordinal);
        // Add returns false when the folder was already expanded, which turns the click into a
        // collapse.
        if (!toggled.Add(nodeId))
        {
            toggled.Remove(nodeId);
        }

        Expanded = toggled;
        return Task.CompletedTask;
    }

    // Every strict-ancestor segment of a relative path, shortest first:
    // "a/b/c.png" → ["a", "a/b"].
    private static IEnumerable<string> AncestorPaths(string relativePath)
    {
        string[] segments = relativePath.Split('/');
        for (int i = 1; i < segments.Length; i++)
        {
            yield return string.Join('/', segments.Take(i));
        }
    }

    // Toggles one row in or out of the selection, or extends it from the anchor; marking never changes expansion.
    private void ToggleMark(string nodeId, bool extend)
    {
        // Any change to the marks cancels a pending delete, so a confirm can't apply to a
        // selection different from the one it asked about.
        _pendingDelete = null;

        // Seeding happens before extending, so a Shift-click right after opening a file extends
        // from that file.
        SeedMarksFromOpenFile(nodeId);

        if (extend && TryExtendMarks(nodeId))
        {
            return;
        }

        if (!_marked.Add(nodeId))
        {
            _marked.Remove(nodeId);
        }

        // The anchor follows a row that was just marked and is dropped when the row was unmarked.
        _markAnchor = _marked.Contains(nodeId) ? nodeId : null;
    }

    // When the first mark is made while another file is open, that open file joins the selection as its anchor.
    private void SeedMarksFromOpenFile(string nodeId)
    {
        if (_marked.Count > 0
            || string.IsNullOrEmpty(ActivePath)
            || string.Equals(ActivePath, nodeId, StringComparison.Ordinal)
            || Live.Find(ActivePath) is not File)
        {
            return;
        }

        _marked.Add(ActivePath);
        _markAnchor = ActivePath;
    }

    // Marks every visible row between the anchor and `nodeId`. Only adds; returns false when there is no usable
    // anchor, so the caller falls back to a single toggle.
    private bool TryExtendMarks(string nodeId)
    {
        string? anchor = _markAnchor;
        // Shift-click on the anchor itself falls through to a plain toggle, which unmarks it.
        if (anchor == null || anchor == nodeId)
        {
            return false;
        }

        List<string> order = FlattenVisible();
        // The anchor can be hidden by a collapse or by the filter. IndexOf then gives -1 and the
        // click becomes a toggle.
        int from = order.IndexOf(anchor);
        int to = order.IndexOf(nodeId);
        if (from < 0 || to < 0)
        {
            return false;
        }

        if (from > to)
        {
            (from, to) = (to, from);
        }

        // Example: with the anchor at row 2, a click on row 5 marks rows 2 to 5 and moves the
        // anchor to row 5. Rows already marked outside that range stay marked.
        for (int i = from; i <= to; i++)
        {
            _marked.Add(order[i]);
        }

        _markAnchor = nodeId;
        return true;
    }

    private void ClearMarks()
    {
        _marked.Clear();
        _markAnchor = null;
        _pendingDelete = null;
    }

    // Visible order, top to bottom, honouring the active filter and the current expansion.
    private List<string> FlattenVisible()
    {
        (HashSet<string>? visibleSet, HashSet<string>? searchExpanded) = ComputeFilter(Live);

        // With a query, the freshly computed search expansion is used; without one, the stored
        // expansion is used. This matches what RenderNodes draws.
        HashSet<string> expanded = !string.IsNullOrEmpty(_query) ? searchExpanded ?? _searchExpanded : Expanded;
        List<string> order = [];
        void Walk(IReadOnlyList<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                if (visibleSet != null && !visibleSet.Contains(node.RelativePath))
                {
                    continue;
                }

                order.Add(node.RelativePath);
                if (node is Folder folder && expanded.Contains(node.RelativePath))
                {
                    Walk(folder.Nodes);
                }
            }
        }

        Walk(Live.Nodes);
        return order;
    }

    // Deletes the topmost marked nodes one by one; failures are collected and reported together.
    private async Task DeleteMarkedAsync()
    {
        // Topmost paths keep a folder's contents from being deleted after the folder itself. For
        // example, {"a", "a/x.md", "b.md"} gives ["a", "b.md"], in ordinal order.
        List<string> roots = TopmostOf(_marked);
        List<string> failed = [];
        int deleted = 0;
        foreach (string path in roots)
        {
            // Paths already gone count neither as deleted nor as failed.
            if (Live.Find(path) is not { } node)
            {
                continue;
            }

            try
            {
                await node.DeleteAsync();
                ForgetPath(path);
                await OnPathDeleted.InvokeAsync(path);
                deleted++;
            }
            catch (ProjectOperationException e)
            {
                failed.Add($"{path}: {e.Message}");
            }
        }

        // Marks are cleared even when some deletes failed; failed entries stay in the tree
        // unmarked.
        ClearMarks();

        if (failed.Count > 0)
        {
            Toast.Error(string.Join("\n", failed), $"Deleted {deleted}, {failed.Count} failed");
        }
    }

    // Creates a uniquely named file, opens it and starts an inline rename.
    private async Task CreateFileAsync(Folder parent, string extension)
    {
        try
        {
            string fileName = parent.NextUniqueName(NewFileBaseName, extension);
            // Only files of the default extension (case-insensitive) get NewFileContent; other
            // types start with null content.
            string? content = string.Equals(extension, DefaultExtension, StringComparison.OrdinalIgnoreCase) ? NewFileContent : null;
            File newFile = await parent.CreateFileAsync(fileName, content);
            // A folder without a parent is the project root. Its children are always listed, so it
            // is not stored in the expansion.
            if (parent.Parent != null)
            {
                Expanded.Add(parent.RelativePath);
            }

            await OnFileOpen.InvokeAsync(newFile);

            // Rename starts after the file is open and clears any search, so the new row is
            // visible.
            StartRename(newFile.RelativePath, newFile.Name);
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, "Couldn't create file");
        }
    }

    // Whether a folder has no entry with the given name (case-insensitive).
    private static bool ConventionFileMissing(Folder folder, string name)
        => !folder.Nodes.Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    private async Task CreateNamedFileAsync(Folder parent, string name, string? content)
    {
        try
        {
            File file = await parent.CreateFileAsync(name, content);
            if (parent.Parent != null)
            {
                Expanded.Add(parent.RelativePath);
            }

            await OnFileOpen.InvokeAsync(file);
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, $"Couldn't create {name}");
        }
    }

    private async Task CreateFolderAsync(Folder parent)
    {
        try
        {
            string folderName = parent.NextUniqueName("new_folder", string.Empty);
            Folder folder = await parent.CreateFolderAsync(folderName);
            if (parent.Parent != null)
            {
                Expanded.Add(parent.RelativePath);
            }

            // The new folder is expanded and becomes the target, so the next create goes inside
            // it.
            Expanded.Add(folder.RelativePath);
            _activeFolder = folder.RelativePath;
            StartRename(folder.RelativePath, folder.Name);
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, "Couldn't create folder");
        }
    }

    /// <summary>
    /// A null entry means the request covers the marked set.
    /// </summary>
    private void AskDeleteMarked() => _pendingDelete = new DeleteRequest(null);

    private void AskDeleteMarkedFromContext()
    {
        _ctxOpen = false;
        AskDeleteMarked();
    }

    private void AskDeleteEntry(Node node)
    {
        _ctxOpen = false;
        _pendingDelete = new DeleteRequest(node);
    }

    private void CancelDelete() => _pendingDelete = null;

    private async Task ConfirmDeleteAsync()
    {
        DeleteRequest? request = _pendingDelete;
        // Cleared before awaiting, so the dialog closes at once and a repeated confirm finds
        // nothing to do.
        _pendingDelete = null;
        if (request == null)
        {
            return;
        }

        if (request.Entry is { } node)
        {
            await DeleteEntryAsync(node);
            return;
        }

        await DeleteMarkedAsync();
    }

    private string DeleteTitle(DeleteRequest request)
    {
        if (request.Entry is { } node)
        {
            return $"Delete {node.Name}?";
        }

        int count = _marked.Count;
        return count == 1 ? "Delete 1 item?" : $"Delete {count} items?";
    }

    /// <summary>
    /// Folder must stay ahead of Node, since a Folder also matches the Node pattern.
    /// </summary>
    private static string DeleteDescription(DeleteRequest request)
        => request.Entry switch
        {
            Folder => "This permanently removes the folder and everything in it.",
            Node => "This permanently removes the file.",
            null => "This permanently removes the selected files and folders.",
        };

    private async Task DeleteEntryAsync(Node node)
    {
        try
        {
            // The path is read before the node is deleted and used for cleanup afterwards.
            string path = node.RelativePath;
            await node.DeleteAsync();
            ForgetPath(path);
            await OnPathDeleted.InvokeAsync(path);
        }
        catch (ProjectOperationException e)
        {
            Toast.Error(e.Message, "Couldn't delete");
        }
    }

    // "name.ext" is duplicated as "name_copy.ext" (made unique); a duplicated file is opened.
    private async Task DuplicateEntryAsync(Node node)
    {
        try
        {
            // dot > 0 keeps a leading-dot name whole. ".env" gives stem ".env" and no extension,
            // so the base is ".env_copy". "login.test.md" gives "login.test" and ".md", so the
            // base is "login.test_copy" with ".md".
            int dot = node.Name.LastIndexOf('.');
            string stem = dot > 0 ? node.Name[..dot] : node.Name;
            string extension = dot > 0 ? node.Name[dot..] : string.Empty;
            // A node without a parent is treated as living directly in the tree root.
            string duplicateName = (node.Parent ?? Live).NextUniqueName(stem + "_copy", extension);

            // Only a duplicated file is opened; a duplicated folder is just added.
            if (await node.DuplicateAsync(duplicateName) is File duplicate)
            {
                await OnFileOpen.InvokeAsync(duplicate);
            }
        }
        catch (ProjectOperationException e)
        {
            Toast.Error(e.Message, "Couldn't duplicate");
        }
    }

    /// <summary>
    /// Equality is ordinal but the prefix test ignores case. The trailing slash keeps siblings
    /// apart: "a/bc" is not under "a/b", while "a/b/c.md" is.
    /// </summary>
    private static bool IsSelfOrDescendant(string candidate, string ancestor)
        => candidate == ancestor || candidate.StartsWith(ancestor + "/", StringComparison.OrdinalIgnoreCase);

    // Only the paths not beneath another path in the set, so a marked folder subsumes its marked contents.
    private static List<string> TopmostOf(IReadOnlySet<string> paths)
        => [.. paths
            .Where(p => !paths.Any(other => other != p && IsSelfOrDescendant(p, other)))
            .OrderBy(p => p, StringComparer.Ordinal)];

    // Drops every piece of state keyed by `path` or anything beneath it.
    private void ForgetPath(string path)
    {
        // Removes the path and everything under it from the stored expansion in place.
        Expanded.RemoveWhere(e => IsSelfOrDescendant(e, path));
        _marked.RemoveWhere(m => IsSelfOrDescendant(m, path));
        if (_markAnchor != null && IsSelfOrDescendant(_markAnchor, path))
        {
            _markAnchor = null;
        }

        if (_activeFolder != null && IsSelfOrDescendant(_activeFolder, path))
        {
            // If the target folder was deleted, or lay inside what was deleted, the target moves
            // to the deleted path's parent.
            _activeFolder = ParentFolderPath(path);
        }
    }

    // Inline rename: the row turns into an input in place.
    private void StartRename(string nodeId, string currentName)
    {
        // The query is cleared so the filter can't hide the row being renamed.
        _query = null;
        _renamingId = nodeId;
        _renameDraft = currentName;
        // Focus waits for OnAfterRenderAsync, because the input exists only after the next render.
        _renameFocusPending = true;
    }

    private void StartRenameFromContext(Node node)
        => StartRename(node.RelativePath, node.Name);

    private async Task FocusRenameInputAsync()
    {
        try
        {
            // Interop errors and a dropped connection are swallowed; the rename stays open without
            // focus.
            await JS.InvokeVoidAsync("taskSearch.focusAndSelectStem", _renameInputRef);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    // A blur right after the input was focused refocuses it instead of committing.
    private async Task HandleRenameBlurAsync()
    {
        if (_renamingId == null)
        {
            return;
        }

        // A blur within RenameFocusGuardMs (400 ms) of the focus recorded in
        // FocusPendingRenameAsync focuses the input again and keeps the rename open.
        if (Clock.GetElapsedTime(_renameFocusedAt).TotalMilliseconds < RenameFocusGuardMs)
        {
            await FocusRenameInputAsync();
            return;
        }

        await CommitRenameAsync();
    }

    private void CancelRename()
    {
        _renamingId = null;
        _renameDraft = string.Empty;
    }

    private async Task HandleRenameKeyAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await CommitRenameAsync();
        }
        else if (e.Key == "Escape")
        {
            CancelRename();
        }
    }

    // Renames the node and remaps every path-keyed piece of state to the new path.
    private async Task CommitRenameAsync()
    {
        string? oldId = _renamingId;
        if (oldId == null)
        {
            return;
        }

        // The draft is trimmed, and a blank name ends the rename without changing anything.
        string newName = _renameDraft.Trim();
        // The draft is cleared before any await. When the input disappears, its blur then finds
        // _renamingId null and returns instead of committing a second time.
        _renamingId = null;
        _renameDraft = string.Empty;
        if (string.IsNullOrEmpty(newName))
        {
            return;
        }

        if (Live.Find(oldId) is not { } node)
        {
            return;
        }

        // Ordinal comparison, so a case-only rename still goes through.
        if (node.Name == newName)
        {
            return;
        }

        try
        {
            await node.RenameAsync(newName);
            string parent = node.Parent?.RelativePath ?? string.Empty;
            // A parent with an empty relative path gives just the new name.
            string newPath = string.IsNullOrEmpty(parent) ? newName : parent + "/" + newName;
            // Path-keyed state is remapped before OnPathChanged is raised.
            RemapPaths(oldId, newPath);
            await OnPathChanged.InvokeAsync((oldId, newPath));
            // Runs after the path change has been reported, on the refreshed tree's node at the new path.
            await SwapConventionTemplateAsync(Live.Find(newPath) ?? node, newName, newPath);
            StateHasChanged();
        }
        catch (ProjectOperationException e)
        {
            Toast.Error(e.Message, "Couldn't rename");
        }
    }

    // A file renamed to a quick-create name whose content is still the new-file default gets that template instead.
    private async Task SwapConventionTemplateAsync(Node node, string newName, string newPath)
    {
        if (node is not File file)
        {
            return;
        }

        // Applies only when NewFileContent is set and the new name is a quick-create key.
        if (QuickCreateFiles == null || !QuickCreateFiles.TryGetValue(newName, out string? template) || string.IsNullOrEmpty(NewFileContent))
        {
            return;
        }

        // The content must equal NewFileContent exactly, so a file edited since creation keeps its
        // content.
        if (await file.ReadTextAsync() != NewFileContent)
        {
            return;
        }

        await file.WriteTextAsync(template);
        await OnPathDeleted.InvokeAsync(newPath);
        await OnFileOpen.InvokeAsync(file);
    }

    private void RemapPaths(string oldPrefix, string newPrefix)
    {
        RemapSet(Expanded, oldPrefix, newPrefix);
        RemapSet(_marked, oldPrefix, newPrefix);
        _markAnchor = RemapPath(_markAnchor, oldPrefix, newPrefix);
        _activeFolder = RemapPath(_activeFolder, oldPrefix, newPrefix);
    }

    private static void RemapSet(HashSet<string> set, string oldPrefix, string newPrefix)
    {
        // The matches are copied with ToList because the set is modified inside the loop.
        foreach (string entry in set.Where(s => IsSelfOrDescendant(s, oldPrefix)).ToList())
        {
            set.Remove(entry);
            set.Add(RemapPath(entry, oldPrefix, newPrefix));
        }
    }

    private static string? RemapPath(string? path, string oldPrefix, string newPrefix)
    {
        if (path == null || !IsSelfOrDescendant(path, oldPrefix))
        {
            return path;
        }

        // Example: old "a/b", new "a/c" maps "a/b" to "a/c" and "a/b/x.md" to "a/c/x.md".
        return path == oldPrefix ? newPrefix : newPrefix + path[oldPrefix.Length..];
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // JS interop runs after render, so the platform is read once on the first render.
            await ReadPlatformModifierAsync();
        }

        await FocusPendingRenameAsync();
        await RevealActiveRowAsync();
    }

    private async Task FocusPendingRenameAsync()
    {
        // If the row being renamed isn't in the tree yet, the pending flag stays set, so the next
        // render tries again.
        if (!_renameFocusPending || _renamingId == null || Live.Find(_renamingId) == null)
        {
            return;
        }

        _renameFocusPending = false;
        // The timestamp is taken before focusing, which starts the blur guard window checked in
        // HandleRenameBlurAsync.
        _renameFocusedAt = Clock.GetTimestamp();
        await FocusRenameInputAsync();
    }

    // Scrolls the active row into view once per new ActivePath.
    private async Task RevealActiveRowAsync()
    {
        // Runs once per distinct ActivePath, so later renders don't scroll the tree back to the
        // active row.
        if (string.IsNullOrEmpty(ActivePath) || string.Equals(_lastScrolledActive, ActivePath, StringComparison.Ordinal))
        {
            return;
        }

        _lastScrolledActive = ActivePath;
        try
        {
            await JS.InvokeVoidAsync("taskSearch.scrollActiveIntoView");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    // Dragging a marked row drags the whole (topmost) selection.
    private void HandleDragStart(DragEventArgs e, string source)
    {
        // Dragging an unmarked row moves only that row and leaves the marks alone. Dragging a
        // marked row carries the topmost marked paths.
        _dragSources = _marked.Contains(source) ? TopmostOf(_marked) : [source];
        if (e.DataTransfer != null)
        {
            e.DataTransfer.EffectAllowed = "move";
        }
    }

    // A node can't be dropped onto itself or any of its own descendants.
    private bool DropForbidden(string target)
        => _dragSources.Count == 0
        || _dragSources.Any(s => IsSelfOrDescendant(target, s));

    private void HandleDragOver(DragEventArgs e, string target)
    {
        // Empty sources (a drag that didn't start on a row) are also refused. Dropping "a" onto
        // "a" or onto "a/b" is refused too.
        if (DropForbidden(target))
        {
            return;
        }

        if (e.DataTransfer != null)
        {
            e.DataTransfer.DropEffect = "move";
        }

        // dragover fires continuously while hovering, so a render is requested only when the
        // hovered row changes.
        if (_dragOverTarget != target)
        {
            _dragOverTarget = target;
            StateHasChanged();
        }
    }

    private void HandleDragLeave(string target)
    {
        if (_dragOverTarget == target)
        {
            _dragOverTarget = null;
            StateHasChanged();
        }
    }

    private async Task HandleDropAsync(string target)
    {
        // Sources and the verdict are read before the drag state is reset, since DropForbidden
        // treats empty sources as forbidden.
        IReadOnlyList<string> sources = _dragSources;
        bool forbidden = DropForbidden(target);
        _dragSources = [];
        _dragOverTarget = null;

        if (forbidden)
        {
            return;
        }

        // Dropping onto a file moves into that file's parent folder.
        Folder targetFolder = (Live.Find(target) as Folder) ?? Live.Find(target)?.Parent ?? Live;
        string targetPath = targetFolder.RelativePath;

        (int moved, List<string> failed) = await MoveAllAsync(sources, targetPath);

        // The target is expanded only when something actually moved into it, and never for the
        // parentless root.
        if (moved > 0 && targetFolder.Parent != null)
        {
            Expanded.Add(targetPath);
        }

        if (failed.Count > 0)
        {
            Toast.Error(
                string.Join("\n", failed),
                sources.Count == 1 ? "Couldn't move" : $"Moved {moved}, {failed.Count} failed");
        }

        StateHasChanged();
    }

    // Moves every source into `targetPath`; items already there are skipped and per-item failures are collected.
    private async Task<(int Moved, List<string> failed)> MoveAllAsync(IReadOnlyList<string> sources, string targetPath)
    {
        List<string> failed = [];
        int moved = 0;
        foreach (string source in sources)
        {
            if (Live.Find(source) is not { } sourceNode)
            {
                continue;
            }

            // An item already in the target folder (compared case-insensitively) is skipped. It
            // counts neither as moved nor as failed.
            if (string.Equals(sourceNode.Parent?.RelativePath, targetPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The target is looked up again for each item. If it has disappeared, the remaining
            // sources are abandoned without being counted as failures.
            if (Live.Find(targetPath) is not Folder targetFolder)
            {
                break;
            }

            // Computed before the move from the target path and the unchanged name; a target with
            // an empty path gives just the name.
            string newPath = string.IsNullOrEmpty(targetPath) ? sourceNode.Name : targetPath + "/" + sourceNode.Name;
            try
            {
                await sourceNode.MoveAsync(targetFolder);
                // Remapping covers the moved node and everything beneath it.
                RemapPaths(source, newPath);
                await OnPathChanged.InvokeAsync((source, newPath));
                moved++;
            }
            catch (ProjectOperationException e)
            {
                // The failure is listed by name and the loop continues with the next source.
                failed.Add($"{sourceNode.Name}: {e.Message}");
            }
        }

        return (moved, failed);
    }

    private string ShortcutHint(string key) => _isMac ? "⌘" + key : "Ctrl+" + key;

    private async Task ReadPlatformModifierAsync()
    {
        _isMac = await JS.InvokeAsync<bool>("isMacPlatform");
    }

    private bool HasClipboard => TreeState.GetClipboard(TreeKey).Count > 0;

    // Ctrl/Cmd+C copies the selection (or the open file), Ctrl/Cmd+V pastes into the target folder.
    private Task HandleTreeKeyDownAsync(KeyboardEventArgs e)
    {
        // Only Ctrl or Cmd without Alt or Shift counts, and nothing happens unless copy/paste is
        // allowed.
        if (!AllowCopyPaste || !IsPlainChord(e))
        {
            return Task.CompletedTask;
        }

        // Lower-casing makes "C" with Caps Lock on behave like "c".
        switch (e.Key.ToLowerInvariant())
        {
            case "c":
                CopyToClipboard(KeyboardCopySources());
                return Task.CompletedTask;
            case "v":
                return PasteAsync(TargetFolder());
            default:
                return Task.CompletedTask;
        }
    }

    private static bool IsPlainChord(KeyboardEventArgs e)
        => (e.CtrlKey || e.MetaKey) && !e.AltKey && !e.ShiftKey;

    private IReadOnlyList<string> KeyboardCopySources()
    {
        if (_marked.Count > 0)
        {
            return TopmostOf(_marked);
        }

        // Without marks, the open file is copied, unless a blank-area click cleared the selection.
        if (!_selectionCleared && !string.IsNullOrEmpty(ActivePath) && Live.Find(ActivePath) != null)
        {
            return [ActivePath];
        }

        return [];
    }

    private void CopyFromContext(Node node)
    {
        // The whole selection is copied only when the clicked row is one of the marked rows.
        List<string> sources = _marked.Contains(node.RelativePath) ? TopmostOf(_marked) : [node.RelativePath];
        CopyToClipboard(sources);
    }

    private string CopyLabel(Node node)
        => _marked.Count > 1 && _marked.Contains(node.RelativePath) ? $"Copy {_marked.Count} selected" : "Copy";

    private void CopyMarked()
    {
        CopyToClipboard(TopmostOf(_marked));
    }

    private void CopyToClipboard(IReadOnlyList<string> paths)
    {
        // An empty copy leaves the previous clipboard in place.
        if (paths.Count == 0)
        {
            return;
        }

        TreeState.SetClipboard(TreeKey, paths);
    }

    /// <summary>
    /// Pasting onto a folder targets that folder, onto a file targets its parent, and a parentless
    /// node falls back to the tree root.
    /// </summary>
    private Folder PasteTargetOf(Node node) => node as Folder ?? node.Parent ?? Live;

    private async Task PasteAsync(Folder target)
    {
        // Clipboard paths that no longer exist are dropped. With nothing left, paste does nothing
        // and the clipboard stays as it was.
        List<CopySource> sources = [.. TreeState.GetClipboard(TreeKey)
            .Select(Live.Find)
            .OfType<Node>()
            .Select(n => new CopySource(n.RelativePath, n is Folder))];
        if (sources.Count == 0)
        {
            return;
        }

        PasteResolution plan = PasteResolution.Create(new PasteRequest(
            sources,
            target.RelativePath,
            target.Nodes.Select(n => n.Name),
            Live.RelativePath,
            null));
        (List<string> pasted, List<string> failed) = await RunPasteAsync(plan);
        if (pasted.Count > 0)
        {
            // SelectPasted reads the last pasted path, so it is called only when at least one
            // entry was pasted.
            SelectPasted(target, pasted);
        }

        ReportPaste(plan, pasted.Count, failed);
        StateHasChanged();
    }

    private async Task<(List<string> Pasted, List<string> Failed)> RunPasteAsync(PasteResolution plan)
    {
        List<string> pasted = [];
        List<string> failed = [];
        foreach (CopyStep step in plan.Steps)
        {
            // A source removed after the plan was built is reported, and the remaining steps still
            // run.
            if (Live.Find(step.SourcePath) is not { } source)
            {
                failed.Add(System.IO.Path.GetFileName(step.SourcePath) + ": no longer in the project.");
                continue;
            }

            // A missing destination ends the whole paste. Later steps are not attempted and are
            // not listed as failures.
            if (Live.Find(ParentFolderPath(step.DestinationPath)) is not Folder destination)
            {
                failed.Add(source.Name + ": the destination folder is no longer in the project.");
                break;
            }

            try
            {
                await source.CopyToAsync(destination, step.DestinationName);
                pasted.Add(step.DestinationPath);
            }
            catch (ProjectOperationException e)
            {
                failed.Add($"{source.Name}: {e.Message}");
            }
        }

        return (pasted, failed);
    }

    // The pasted entries become the selection, with the last one as anchor.
    private void SelectPasted(Folder target, List<string> pasted)
    {
        if (target.Parent != null)
        {
            Expanded.Add(target.RelativePath);
        }

        // Pasting replaces the previous marks with the pasted entries.
        _marked.Clear();
        foreach (string path in pasted)
        {
            _marked.Add(path);
        }

        _markAnchor = pasted[^1];
        _activeFolder = target.RelativePath;
    }

    private void ReportPaste(PasteResolution plan, int pasted, List<string> failed)
    {
        if (plan.Skipped.Count > 0)
        {
            Toast.Warning(
                string.Join("\n", plan.Skipped.Select(s => s.Reason)),
                plan.Skipped.Count == 1 ? "Skipped 1 entry" : $"Skipped {plan.Skipped.Count} entries");
        }

        if (failed.Count > 0)
        {
            Toast.Error(string.Join("\n", failed), $"Pasted {pasted}, {failed.Count} failed");
        }
    }

    private void OpenContext(MouseEventArgs e, Node? node)
    {
        _ctxNode = node;
        _ctxX = e.ClientX;
        _ctxY = e.ClientY;
        _ctxOpen = true;
    }

    private void CloseContext() => _ctxOpen = false;

    // Closes the context menu, then runs the chosen action.
    private async Task RunCtxAsync(Func<Task> action)
    {
        // The menu closes before the action is awaited, so it disappears at the first render while
        // a slow action is still running.
        _ctxOpen = false;
        await action();
    }

    private Task CreateNamedInTargetAsync((string Name, string? Content) file)
        => CreateNamedFileAsync(TargetFolder(), file.Name, file.Content);

    private Task CreateNamedInCtxAsync((Folder Parent, string Name, string? Content) file)
        => RunCtxAsync(() => CreateNamedFileAsync(file.Parent, file.Name, file.Content));

    private Task RunOnInCtxAsync((Folder Folder, string ProfileId) run)
        => RunCtxAsync(() => OnRunRequested.InvokeAsync((run.Folder, run.ProfileId)));

    private RenderFragment ContextItems() => builder =>
    {
        Node? node = _ctxNode;
        if (node == null)
        {
            builder.AddContent(0, RootContextItems());
            return;
        }

        if (node is Folder folder)
        {
            builder.AddContent(1, FolderContextItems(folder));
        }
        else
        {
            builder.AddContent(2, MenuItem("files", Click(() => RunCtxAsync(() => DuplicateEntryAsync(node))), "Duplicate"));
        }

        // For a file, the paste target is its parent folder.
        builder.AddContent(3, ClipboardContextItems(PasteTargetOf(node), node));
        builder.AddContent(4, CommonContextItems(node));
    };

    private RenderFragment ClipboardContextItems(Folder pasteTarget, Node? copyNode) => builder =>
    {
        if (!AllowCopyPaste)
        {
            return;
        }

        builder.AddContent(0, MenuSeparator);
        if (copyNode != null)
        {
            builder.OpenComponent<ContextMenuItem>(1);
            builder.AddComponentParameter(2, "Icon", "copy");
            builder.AddComponentParameter(3, "Shortcut", ShortcutHint("C"));
            builder.AddComponentParameter(4, "OnClick", Click(() =>
            {
                CloseContext();
                CopyFromContext(copyNode);
            }));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, CopyLabel(copyNode))));
            builder.CloseComponent();
        }

        builder.OpenComponent<ContextMenuItem>(6);
        builder.AddComponentParameter(7, "Icon", "clipboard-copy");
        // Disabled while this tree's clipboard is empty.
        builder.AddComponentParameter(8, "Disabled", !HasClipboard);
        builder.AddComponentParameter(9, "Shortcut", ShortcutHint("V"));
        builder.AddComponentParameter(10, "OnClick", Click(() => RunCtxAsync(() => PasteAsync(pasteTarget))));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Paste")));
        builder.CloseComponent();
    };

    private RenderFragment RootContextItems() => builder =>
    {
        builder.AddContent(0, MenuLabel("Create"));
        builder.AddContent(1, MenuItem("file-text", Click(() => RunCtxAsync(() => CreateFileAsync(Live, DefaultExtension))), "New Markdown"));
        builder.AddContent(2, MenuItem("file-code", Click(() => RunCtxAsync(() => CreateFileAsync(Live, ".csv"))), "New CSV"));
        builder.AddContent(3, MenuSeparator);
        builder.AddContent(4, MenuItem("folder-plus", Click(() => RunCtxAsync(() => CreateFolderAsync(Live))), "New folder"));

        List<KeyValuePair<string, string>>? missing = MissingConventionFiles(Live);
        if (missing is { Count: > 0 })
        {
            builder.AddContent(5, MenuSeparator);
            builder.AddContent(6, QuickCreateItems(Root, missing));
        }

        builder.AddContent(7, ClipboardContextItems(Live, null));

        IReadOnlyList<(string Id, string Label, string Icon)>? profiles = RunProfiles;
        if (profiles is { Count: > 0 })
        {
            builder.AddContent(8, MenuSeparator);
            builder.AddContent(9, MenuLabel("Run all on"));
            builder.AddContent(10, RunOnItems(Live, profiles));
        }
    };

    private RenderFragment FolderContextItems(Folder folder) => builder =>
    {
        builder.AddContent(0, MenuLabel("Create"));
        builder.AddContent(1, MenuItem("file-plus", Click(() => RunCtxAsync(() => CreateFileAsync(folder, ".md"))), "New file"));
        builder.AddContent(2, MenuItem("folder-plus", Click(() => RunCtxAsync(() => CreateFolderAsync(folder))), "New folder"));

        List<KeyValuePair<string, string>>? missing = MissingConventionFiles(folder);
        if (missing is { Count: > 0 })
        {
            builder.AddContent(3, QuickCreateItems(folder, missing));
        }

        IReadOnlyList<(string Id, string Label, string Icon)>? profiles = RunProfiles;
        if (profiles is { Count: > 0 })
        {
            builder.AddContent(4, MenuSeparator);
            builder.AddContent(5, MenuLabel("Run on"));
            builder.AddContent(6, RunOnItems(folder, profiles));
        }
    };

    private RenderFragment CommonContextItems(Node node) => builder =>
    {
        builder.AddContent(0, MenuSeparator);
        builder.AddContent(1, MenuItem("pencil", Click(() =>
        {
            CloseContext();
            StartRenameFromContext(node);
        }), "Rename"));
        builder.AddContent(2, MenuSeparator);
        // Bulk delete is offered only when the clicked row is one of several marked rows;
        // otherwise only that row is deleted.
        if (_marked.Count > 1 && _marked.Contains(node.RelativePath))
        {
            builder.AddContent(3, DeleteItem(Click(AskDeleteMarkedFromContext), $"Delete {_marked.Count} selected"));
            return;
        }

        builder.AddContent(4, DeleteItem(Click(() => AskDeleteEntry(node)), "Delete"));
    };

    private RenderFragment QuickCreateItems(Folder target, List<KeyValuePair<string, string>> missing) => builder =>
    {
        foreach ((string fileName, string template) in missing)
        {
            EventCallback<MouseEventArgs> onClick = EventCallback.Factory.Create<MouseEventArgs>(
                this,
                _loop.For<(Folder Parent, string Name, string? Content)>((target, fileName, template), CreateNamedInCtxAsync));
            builder.AddContent(0, MenuItem("file-text", onClick, "New " + fileName));
        }
    };

    private RenderFragment RunOnItems(Folder target, IReadOnlyList<(string Id, string Label, string Icon)> profiles) => builder =>
    {
        foreach ((string Id, string Label, string Icon) profile in profiles)
        {
            EventCallback<MouseEventArgs> onClick = EventCallback.Factory.Create<MouseEventArgs>(
                this,
                _loop.For<(Folder Folder, string ProfileId)>((target, profile.Id), RunOnInCtxAsync));
            builder.AddContent(0, MenuItem(profile.Icon, onClick, profile.Label));
        }
    };

    private List<KeyValuePair<string, string>>? MissingConventionFiles(Folder target)
    {
        IReadOnlyDictionary<string, string>? files = QuickCreateFiles;
        // No quick-create files yields null rather than an empty list; callers check for both.
        if (files == null || files.Count <= 0)
        {
            return null;
        }

        return [.. files.Where(kv => ConventionFileMissing(target, kv.Key))];
    }

    private static RenderFragment MenuItem(string icon, EventCallback<MouseEventArgs> onClick, string text) => builder =>
    {
        builder.OpenComponent<ContextMenuItem>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    };

    private static RenderFragment DeleteItem(EventCallback<MouseEventArgs> onClick, string text) => builder =>
    {
        builder.OpenComponent<ContextMenuItem>(0);
        builder.AddComponentParameter(1, "Icon", "trash");
        builder.AddComponentParameter(2, "Destructive", true);
        builder.AddComponentParameter(3, "OnClick", onClick);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    };

    private static RenderFragment MenuLabel(string text) => builder =>
    {
        builder.OpenComponent<ContextMenuLabel>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    };

    // Renders the visible nodes, recursing only into expanded folders.
    private RenderFragment RenderNodes(IReadOnlyList<Node> nodes, HashSet<string>? visibleSet, int depth) => builder =>
    {
        // The Git snapshot is read once per level; with no project context, no badges are shown.
        GitSnapshot? git = ProjectManager.Context?.Git.Snapshot;
        foreach (Node node in nodes)
        {
            if (visibleSet != null && !visibleSet.Contains(node.RelativePath))
            {
                continue;
            }

            RowInfo row = RowOf(node, git, depth);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bridavan-tree-label");
            // A row being renamed renders as an input instead, without the row's drag, click or
            // context-menu handlers.
            if (_renamingId == row.NodeId)
            {
                builder.AddContent(2, RenameRow(row));
            }
            else
            {
                builder.AddContent(3, NodeRow(row));
            }

            builder.CloseElement();
            // Children render only under expanded folders, one level deeper each time.
            if (node is Folder folder && row.Expanded)
            {
                builder.AddContent(4, RenderNodes(folder.Nodes, visibleSet, depth + 1));
            }
        }
    };

    private RowInfo RowOf(Node node, GitSnapshot? git, int depth)
    {
        bool isFolder = node is Folder;
        GitFileState? gitState = null;
        bool folderDirty = false;
        // Badges need a repository snapshot. Files show their state letter, and folders show only
        // a dirty dot.
        if (git != null && git.IsRepo)
        {
            if (isFolder)
            {
                folderDirty = git.DirtyFolders.Contains(node.RelativePath);
            }
            else if (git.Files.TryGetValue(node.RelativePath, out GitFileState state))
            {
                gitState = state;
            }
        }

        bool expanded = EffectiveExpanded.Contains(node.RelativePath);
        // FileIcon overrides the icon for files only; folders keep their open or closed icon.
        string icon = !isFolder && !string.IsNullOrEmpty(FileIcon) ? FileIcon : NodeIcons.For(node, expanded);
        // Indent is 6 px plus 14 px per level: depth 0 is 6 px, depth 2 is 34 px.
        return new RowInfo(node, node.RelativePath, isFolder, expanded, icon, 6 + depth * 14, gitState, folderDirty);
    }

    private RenderFragment RenameRow(RowInfo r) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-tree-row flex items-center gap-1.5");
        builder.AddAttribute(2, "style", $"padding-left:{r.Indent}px");
        builder.AddMarkupContent(3, "<span class=\"bridavan-tree-indent\"></span>");
        builder.AddContent(4, Icon(r.Icon, 14, "shrink-0 text-muted-foreground"));
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "autocapitalize", "off");
        builder.AddAttribute(7, "autocorrect", "off");
        builder.AddAttribute(8, "spellcheck", "false");
        builder.AddAttribute(9, "autocomplete", "off");
        builder.AddAttribute(10, "class", "block w-full min-w-0 px-1.5 py-0.5 -my-0.5 text-sm bg-background border border-ring rounded outline-none focus:ring-2 focus:ring-ring/30");
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleRenameKeyAsync));
        // Keys typed in the rename box stay here, so Ctrl/Cmd+C and V edit text instead of
        // triggering tree copy/paste.
        builder.AddEventStopPropagationAttribute(12, "onkeydown", true);
        builder.AddAttribute(13, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, HandleRenameBlurAsync));
        // Clicks in the rename input must not reach the container, whose pointerdown handler would
        // clear the selection.
        builder.AddEventStopPropagationAttribute(14, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(15, "onclick", true);
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_renameDraft));
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value => _renameDraft = value, _renameDraft));
        builder.SetUpdatesAttributeName("value");
        // FocusRenameInputAsync focuses and selects through this reference.
        builder.AddElementReferenceCapture(18, element => _renameInputRef = element);
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment NodeRow(RowInfo r) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", RowClass(r));
        builder.AddAttribute(2, "style", $"padding-left:{r.Indent}px");
        builder.AddAttribute(3, "data-tour", TourTarget(r));
        builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => RowPointerDownAsync(r.NodeId, r.IsFolder, e)));
        // Stopping pointerdown keeps the container's blank-area handler from clearing the
        // selection and target folder on every row click.
        builder.AddEventStopPropagationAttribute(5, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(6, "onmousedown", true);
        builder.AddAttribute(7, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenContext(e, r.Node)));
        builder.AddEventPreventDefaultAttribute(8, "oncontextmenu", true);
        // Without this, the container's own context-menu handler would run next and reset the menu
        // to the blank-area items.
        builder.AddEventStopPropagationAttribute(9, "oncontextmenu", true);
        builder.AddAttribute(10, "draggable", "true");
        builder.AddAttribute(11, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleDragStart(e, r.NodeId)));
        builder.AddEventStopPropagationAttribute(12, "ondragstart", true);
        builder.AddAttribute(13, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleDragOver(e, r.NodeId)));
        // Browsers allow a drop only where the dragover default was prevented, so this is set on
        // every row. DropForbidden decides only the highlight and the drop effect.
        builder.AddEventPreventDefaultAttribute(14, "ondragover", true);
        builder.AddEventStopPropagationAttribute(15, "ondragover", true);
        // dragleave also fires when the pointer crosses onto a child element of the row; the next
        // dragover on the row sets the highlight again.
        builder.AddAttribute(16, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => HandleDragLeave(r.NodeId)));
        builder.AddAttribute(17, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => HandleDropAsync(r.NodeId)));
        builder.AddEventPreventDefaultAttribute(18, "ondrop", true);
        builder.AddEventStopPropagationAttribute(19, "ondrop", true);
        builder.AddContent(20, Disclosure(r));
        builder.AddContent(21, Icon(r.Icon, 14, "shrink-0 text-muted-foreground"));
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "truncate");
        builder.AddContent(24, r.Node.Name);
        builder.CloseElement();
        builder.AddContent(25, GitBadge(r));
        builder.CloseElement();
    };

    // Anchors for the guided tour; only file rows in the default icon mode carry one.
    private string? TourTarget(RowInfo r)
    {
        if (r.IsFolder || !string.IsNullOrEmpty(FileIcon))
        {
            return null;
        }

        return ProjectContextService.Classify(r.Node) switch
        {
            Kind.TestCase when IsActiveRow(r.NodeId) => "tree-test",
            Kind.Setup or Kind.Teardown => "tree-setup-teardown",
            Kind.Rules => "tree-rules",
            Kind.UiInformation => "tree-ui-information",
            _ => null,
        };
    }

    private string RowClass(RowInfo r)
    {
        string css = "bridavan-tree-row group/row flex items-center gap-1.5 w-full min-w-0 select-none cursor-pointer";
        if (IsActiveRow(r.NodeId))
        {
            css += " is-active";
        }

        if (_marked.Contains(r.NodeId))
        {
            css += " is-marked";
        }

        if (_dragOverTarget == r.NodeId)
        {
            css += " ring-1 ring-primary/60 rounded";
        }

        if (_dragSources.Contains(r.NodeId))
        {
            css += " is-dragging";
        }

        return css;
    }

    private static RenderFragment Disclosure(RowInfo r) => builder =>
    {
        if (r.IsFolder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "bridavan-tree-chevron " + (r.Expanded ? "is-open" : ""));
            builder.AddContent(2, Icon("chevron-right", 14));
            builder.CloseElement();
            return;
        }

        builder.AddMarkupContent(3, "<span class=\"bridavan-tree-indent\"></span>");
    };

    private static RenderFragment GitBadge(RowInfo r) => builder =>
    {
        if (r.GitState is { } state)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "ml-auto shrink-0 text-xs font-semibold leading-none " + GitStateUi.TextClass(state));
            builder.AddAttribute(2, "title", state.ToString());
            builder.AddContent(3, GitStateUi.Letter(state));
            builder.CloseElement();
            return;
        }

        if (r.GitFolderDirty)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "ml-auto shrink-0 leading-none " + StatusTones.TextClass(StatusTone.Warning));
            builder.AddAttribute(6, "title", "Contains uncommitted changes");
            builder.AddContent(7, "•");
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Entry null means "delete the marked set".
    /// </summary>
    private sealed record DeleteRequest(Node? Entry);

    /// <summary>
    /// NodeId is the node's relative path; Indent is in pixels.
    /// </summary>
    private readonly record struct RowInfo(
        Node Node,
        string NodeId,
        bool IsFolder,
        bool Expanded,
        string Icon,
        int Indent,
        GitFileState? GitState,
        bool GitFolderDirty);
}
