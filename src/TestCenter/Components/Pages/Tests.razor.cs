using BridaVan.AppData;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Persistence;
using BridaVan.Projects.Documents;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Editor;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using File = BridaVan.TestCenter.Domain.File;
namespace BridaVan.TestCenter.Components.Pages;
[Route("/tests")]
public partial class Tests : ComponentBase, IAsyncDisposable
{
    private bool _procOpen;
    private bool _scheduleOpen;
    private MarkdownEditor? _mdEditor;
    /// <summary>Last navigation target honored — render callbacks re-fire per result and the
    /// open must not re-run on each one (that reopened deliberately closed tabs).</summary>
    private string? _handledOpenPath;
    /// <summary>Project whose content the editor cache last reflected; drives the project-switch
    /// detection in <c>OnProjectChanged</c>.</summary>
    private Project? _lastSeenProject;
    [Inject]
    private EditorTabState TabState { get; set; } = null!;
    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;
    [Inject]
    private NavigationManager Nav { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    [Inject]
    private IShellLauncher ShellLauncher { get; set; } = null!;
    [Inject]
    private ProjectManager Project { get; set; } = null!;
    [Inject]
    private ToastService ToastService { get; set; } = null!;
    private readonly LoopHandlers _loop = new();
    private EditorTabSet _tabs = new();

    private readonly Dictionary<string, string> _contentCache = [];
    private readonly Dictionary<string, CancellationTokenSource> _pendingSaves = [];
    private readonly HashSet<string> _dirty = [];
    /// <summary>The on-disk revision each open file was loaded / last saved at.</summary>
    private readonly Dictionary<string, Revision> _diskRevisions = [];
    private Profile? _selectedProfile;
    private IReadOnlyList<(string Id, string Name, string Icon)>? _runProfiles;
    private RunConfirm? _runConfirm;
    private RenderFragment? _sidebarPane;
    private string? _confirmCloseId;
    private const int SaveDebounceMs = 300;
    private bool _autosave;
    private File? _revertConfirm;
    private File? _diskConflict;
    private bool _canUndo;
    private bool _canRedo;
    private string _modKey = "Ctrl";
    private DotNetObjectReference<Tests>? _saveShortcutRef;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, "Tests");
        }));
        __builder.CloseComponent();
        // Nothing but the page title renders without a project. The sidebar fragment relies on
        // this for Current.Tests.
        if (Project.Current is null) return;

        // Tab ids whose file can no longer be found are left out of the tab strip instead of being
        // shown as broken tabs.
        var openFiles = _openIds
            .Select(p => Project.Current?.Find(p) as File)
            .Where(f => f != null)
            .Cast<File>()
            .ToList();
        var active = string.IsNullOrEmpty(_activeId) ? null : Project.Current?.Find(_activeId) as File;

        __builder.OpenComponent<Microsoft.AspNetCore.Components.Sections.SectionContent>(3);
        __builder.AddComponentParameter(4, "SectionName", "shell-sidebar-pane");
        __builder.AddComponentParameter(5, "ChildContent", SidebarPane);
        __builder.CloseComponent();
        if (_runConfirm is { } rc)
        {
            __builder.OpenComponent<RunUnsavedWarning>(6);
            __builder.AddComponentParameter(7, "Count", rc.Count);
            __builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, RunConfirmCancel));
            __builder.AddComponentParameter(9, "OnRunWithoutSaving", EventCallback.Factory.Create(this, RunConfirmWithoutSavingAsync));
            __builder.AddComponentParameter(10, "OnSaveAndRun", EventCallback.Factory.Create(this, RunConfirmSaveAndRunAsync));
            __builder.CloseComponent();
        }

        __builder.OpenComponent<ConfirmDialog>(11);
        __builder.AddComponentParameter(12, "Open", _confirmCloseId is not null);
        __builder.AddComponentParameter(13, "Title", "Unsaved changes");
        __builder.AddComponentParameter(14, "Description", Path.GetFileName(_confirmCloseId) + " has unsaved changes. Save them before closing?");
        __builder.AddComponentParameter(15, "ConfirmText", "Save");
        __builder.AddComponentParameter(16, "BusyText", "Saving…");
        __builder.AddComponentParameter(17, "OnConfirm", EventCallback.Factory.Create(this, ConfirmCloseSaveAsync));
        __builder.AddComponentParameter(18, "OnCancel", EventCallback.Factory.Create(this, ConfirmCloseCancel));
        __builder.AddAttribute(19, "Alternative", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<BbButton>(20);
            __builder2.AddComponentParameter(21, "Variant", ButtonVariant.Outline);
            __builder2.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCloseDiscard));
            __builder2.AddAttribute(23, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(24, "Discard");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(25, "\n\n");
        __builder.OpenComponent<ConfirmDialog>(26);
        __builder.AddComponentParameter(27, "Open", _revertConfirm is not null);
        __builder.AddComponentParameter(28, "Title", "Discard the unsaved changes to " + _revertConfirm?.Name + "?");
        __builder.AddComponentParameter(29, "Description", "The file goes back to what is saved on disk.");
        __builder.AddComponentParameter(30, "Irreversible", true);
        __builder.AddComponentParameter(31, "ConfirmText", "Discard");
        __builder.AddComponentParameter(32, "Destructive", true);
        __builder.AddComponentParameter(33, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRevertAsync));
        __builder.AddComponentParameter(34, "OnCancel", EventCallback.Factory.Create(this, () => _revertConfirm = null));
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\n\n");
        __builder.OpenComponent<ConfirmDialog>(36);
        __builder.AddComponentParameter(37, "Open", _diskConflict is not null);
        __builder.AddComponentParameter(38, "Title", _diskConflict?.Name + " changed on disk");
        __builder.AddComponentParameter(39, "Description", "Another program changed this file since you opened it. Overwrite it with your edit, or reload it and lose your edit.");
        __builder.AddComponentParameter(40, "ConfirmText", "Overwrite");
        __builder.AddComponentParameter(41, "BusyText", "Saving…");
        __builder.AddComponentParameter(42, "Destructive", true);
        __builder.AddComponentParameter(43, "OnConfirm", EventCallback.Factory.Create(this, OverwriteOnDiskAsync));
        __builder.AddComponentParameter(44, "OnCancel", EventCallback.Factory.Create(this, () => _diskConflict = null));
        __builder.AddAttribute(45, "Alternative", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<BbButton>(46);
            __builder2.AddComponentParameter(47, "Variant", ButtonVariant.Outline);
            __builder2.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadFromDiskAsync));
            __builder2.AddAttribute(49, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(50, "Reload");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        if (_scheduleOpen && active is not null)
        {
            __builder.OpenComponent<TriggerPage>(51);
            __builder.AddComponentParameter(52, "TargetFile", active);
            __builder.AddComponentParameter(53, "OnClose", EventCallback.Factory.Create(this, () => _scheduleOpen = false));
            __builder.CloseComponent();
            // The trigger page replaces the whole editor area while it is open, so nothing below
            // is rendered.
            return;
        }

        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "flex h-full min-h-0");
        __builder.AddAttribute(56, "b-6taxwrro1a");
        __builder.OpenElement(57, "section");
        __builder.AddAttribute(58, "class", "flex-1 min-w-0 flex flex-col min-h-0 bg-background");
        __builder.AddAttribute(59, "b-6taxwrro1a");
        __builder.OpenComponent<EditorTabs>(60);
        __builder.AddComponentParameter(61, "Tabs", openFiles);
        __builder.AddComponentParameter(62, "ActivePath", _activeId);
        __builder.AddComponentParameter(63, "ActivePathChanged", EventCallback.Factory.Create<string>(this, HandleTabChangeAsync));
        __builder.AddComponentParameter(64, "OnClose", EventCallback.Factory.Create<string>(this, HandleCloseTabAsync));
        __builder.AddComponentParameter(65, "OnCloseOthers", EventCallback.Factory.Create<string>(this, HandleCloseOthersAsync));
        __builder.AddComponentParameter(66, "OnCloseToTheRight", EventCallback.Factory.Create<string>(this, HandleCloseToTheRightAsync));
        __builder.AddComponentParameter(67, "OnCloseAll", EventCallback.Factory.Create(this, HandleCloseAllAsync));
        __builder.CloseComponent();

        if (active is null)
        {
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", "tests-empty");
            __builder.AddAttribute(70, "b-6taxwrro1a");
            __builder.OpenComponent<BbEmpty>(71);
            __builder.AddComponentParameter(72, "Title", "No test open");
            __builder.AddComponentParameter(73, "Description", "Pick one from the tree on the left to open it here, or let TestForge draft one.");
            __builder.AddAttribute(74, "Icon", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<LucideIcon>(75);
                __builder2.AddComponentParameter(76, "Name", "file-text");
                __builder2.AddComponentParameter(77, "Size", 24);
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(78, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<BbButton>(79);
                __builder2.AddComponentParameter(80, "Variant", ButtonVariant.Default);
                __builder2.AddComponentParameter(81, "Size", ButtonSize.Sm);
                __builder2.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    Nav.NavigateTo($"/tests/generate-test")));
                __builder2.AddAttribute(83, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<LucideIcon>(84);
                    __builder3.AddComponentParameter(85, "Name", "hammer");
                    __builder3.AddComponentParameter(86, "Size", 13);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(87, "\n                            Forge a test\n                        ");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<EditorBreadcrumb>(88);
            __builder.AddComponentParameter(89, "File", active);
            __builder.AddComponentParameter(90, "ShowLeaf", false);
            __builder.AddAttribute(91, "Trailing", (RenderFragment)(__builder2 =>
            {
                // Read per render, so the Unsaved marker and Save state follow the latest edit.
                var isDirty = _dirty.Contains(active.RelativePath);

                // Undo and redo are shown only for markdown in preview mode, because they drive
                // the markdown editor's own history through _mdEditor.
                if (active.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && !_mdSource.Contains(active.RelativePath))
                {
                    __builder2.OpenComponent<BbButton>(92);
                    __builder2.AddComponentParameter(93, "Variant", ButtonVariant.Ghost);
                    __builder2.AddComponentParameter(94, "Size", ButtonSize.Icon);
                    __builder2.AddComponentParameter(95, "title", $"Undo ({_modKey}+Z)");
                    __builder2.AddComponentParameter(96, "AriaLabel", "Undo");
                    __builder2.AddComponentParameter(97, "Disabled", !_canUndo);
                    __builder2.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
                    __builder2.AddAttribute(99, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<LucideIcon>(100);
                        __builder3.AddComponentParameter(101, "Name", "undo-2");
                        __builder3.AddComponentParameter(102, "Size", 14);
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(103, "\n                        ");
                    __builder2.OpenComponent<BbButton>(104);
                    __builder2.AddComponentParameter(105, "Variant", ButtonVariant.Ghost);
                    __builder2.AddComponentParameter(106, "Size", ButtonSize.Icon);
                    __builder2.AddComponentParameter(107, "title", $"Redo ({_modKey}+Shift+Z)");
                    __builder2.AddComponentParameter(108, "AriaLabel", "Redo");
                    __builder2.AddComponentParameter(109, "Disabled", !_canRedo);
                    __builder2.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RedoAsync));
                    __builder2.AddAttribute(111, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<LucideIcon>(112);
                        __builder3.AddComponentParameter(113, "Name", "redo-2");
                        __builder3.AddComponentParameter(114, "Size", 14);
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(115, "\n                        <span class=\"w-px h-4 bg-border mx-0.5\" b-6taxwrro1a></span>");
                }

                // With autosave on, edits go straight to disk, so there is no Save or Revert to
                // offer.
                if (!_autosave)
                {
                    if (isDirty)
                    {
                        __builder2.OpenComponent<StatusMarker>(116);
                        __builder2.AddComponentParameter(117, "Tone", BridaVan.DesignSystem.StatusTone.Attention);
                        __builder2.AddComponentParameter(118, "Label", "Unsaved");
                        __builder2.AddComponentParameter(119, "title", "Unsaved changes");
                        __builder2.AddComponentParameter(120, "class", "text-xs");
                        __builder2.CloseComponent();
                        __builder2.OpenComponent<BbButton>(121);
                        __builder2.AddComponentParameter(122, "Variant", ButtonVariant.Ghost);
                        __builder2.AddComponentParameter(123, "Size", ButtonSize.Sm);
                        __builder2.AddComponentParameter(124, "title", "Discard unsaved changes and reload from disk");
                        __builder2.AddComponentParameter(125, "AriaLabel", "Revert unsaved changes");
                        __builder2.AddComponentParameter(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _revertConfirm = active));
                        __builder2.AddAttribute(127, "ChildContent", (RenderFragment)(__builder3 =>
                        {
                            __builder3.OpenComponent<LucideIcon>(128);
                            __builder3.AddComponentParameter(129, "Name", "undo");
                            __builder3.AddComponentParameter(130, "Size", 14);
                            __builder3.AddComponentParameter(131, "Class", "mr-1.5 shrink-0");
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(132, " Revert\n                            ");
                        }));
                        __builder2.CloseComponent();
                    }
                    __builder2.OpenComponent<BbButton>(133);
                    __builder2.AddComponentParameter(134, "Variant", ButtonVariant.Ghost);
                    __builder2.AddComponentParameter(135, "Size", ButtonSize.Sm);
                    __builder2.AddComponentParameter(136, "title", $"Save changes ({_modKey}+S)");
                    __builder2.AddComponentParameter(137, "AriaLabel", "Save changes");
                    // Save stays visible but is disabled while the file has nothing unsaved.
                    __builder2.AddComponentParameter(138, "Disabled", !isDirty);
                    __builder2.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveFileAsync(active)));
                    __builder2.AddAttribute(140, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<LucideIcon>(141);
                        __builder3.AddComponentParameter(142, "Name", "save");
                        __builder3.AddComponentParameter(143, "Size", 14);
                        __builder3.AddComponentParameter(144, "Class", "mr-1.5 shrink-0");
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(145, " Save\n                        ");
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(146, "<span class=\"w-px h-4 bg-border mx-0.5\" b-6taxwrro1a></span>");
                }

                __builder2.OpenElement(147, "div");
                __builder2.AddAttribute(148, "class", "flex items-center gap-1.5 pl-1.5 pr-1 select-none");
                __builder2.AddAttribute(149, "title", _autosave
                    ? "Autosave is on — edits write to disk as you type"
                    : $"Autosave is off — edits are held until you Save ({_modKey}+S)");
                __builder2.AddAttribute(150, "b-6taxwrro1a");
                __builder2.AddMarkupContent(151, "<span class=\"text-xs font-medium text-muted-foreground\" b-6taxwrro1a>Autosave</span>\n                        ");
                __builder2.OpenComponent<BbSwitch>(152);
                __builder2.AddComponentParameter(153, "Size", SwitchSize.Sm);
                __builder2.AddComponentParameter(154, "AriaLabel", "Toggle autosave");
                __builder2.AddComponentParameter(155, "Checked", _autosave);
                __builder2.AddComponentParameter(156, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => SetAutosaveAsync(v)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(157, "\n                        ");
                __builder2.OpenElement(158, "span");
                __builder2.AddAttribute(159, "class", "text-xs font-medium " + (_autosave ? "text-primary" : "text-muted-foreground"));
                __builder2.AddAttribute(160, "b-6taxwrro1a");
                __builder2.AddContent(161, _autosave ? "On" : "Off");
                __builder2.CloseElement();
                __builder2.CloseElement();

                if (active.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    __builder2.OpenComponent<EditorModeToggle>(162);
                    __builder2.AddComponentParameter(163, "Source", _mdSource.Contains(active.RelativePath));
                    __builder2.AddComponentParameter(164, "SourceChanged", EventCallback.Factory.Create<bool>(this, s => SetMdSource(active.RelativePath, s)));
                    __builder2.CloseComponent();
                }

                if (active.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && IsRunnable(active))
                {
                    __builder2.OpenComponent<BbDropdownMenu>(165);
                    __builder2.AddComponentParameter(166, "Open", _procOpen);
                    __builder2.AddComponentParameter(167, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => _procOpen = v));
                    __builder2.AddAttribute(168, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<BbDropdownMenuTrigger>(169);
                        __builder3.AddAttribute(170, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<BbButton>(171);
                            __builder4.AddComponentParameter(172, "Variant", ButtonVariant.Ghost);
                            __builder4.AddComponentParameter(173, "Size", ButtonSize.Icon);
                            __builder4.AddComponentParameter(174, "title", "Procedures");
                            __builder4.AddComponentParameter(175, "AriaLabel", "Insert procedure call");
                            __builder4.AddAttribute(176, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<LucideIcon>(177);
                                __builder5.AddComponentParameter(178, "Name", "workflow");
                                __builder5.AddComponentParameter(179, "Size", 14);
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(180, "\n                            ");
                        __builder3.OpenComponent<BbDropdownMenuContent>(181);
                        __builder3.AddComponentParameter(182, "Side", BlazorBlueprint.Primitives.PopoverSide.Bottom);
                        __builder3.AddComponentParameter(183, "Align", BlazorBlueprint.Primitives.PopoverAlign.End);
                        __builder3.AddComponentParameter(184, "Offset", 6);
                        __builder3.AddComponentParameter(185, "Class", "w-[260px] p-0");
                        __builder3.AddAttribute(186, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<GroupHeading>(187);
                            __builder4.AddComponentParameter(188, "Text", "Insert procedure call");
                            __builder4.AddComponentParameter(189, "Class", "px-3 pt-2 pb-1");
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(190, "\n                                ");
                            __builder4.OpenElement(191, "div");
                            __builder4.AddAttribute(192, "class", "px-1 pb-1");
                            __builder4.AddAttribute(193, "b-6taxwrro1a");
                            foreach (var procedure in ProcedureFiles())
                            {
                                var name = Path.GetFileNameWithoutExtension(procedure.Name);
                                __builder4.OpenComponent<NavRow>(194);
                                __builder4.AddComponentParameter(195, "Icon", "corner-down-right");
                                __builder4.AddComponentParameter(196, "Label", name);
                                __builder4.AddComponentParameter(197, "MonoLabel", true);
                                // The pair for this iteration is bound through _loop, so each row
                                // inserts its own procedure and not the last one the loop reached.
                                __builder4.AddComponentParameter(198, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For((active, procedure), InsertSelectedProcedureAsync)));
                                __builder4.AddAttribute(199, "Trailing", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.OpenElement(200, "span");
                                    // Click propagation stops at this span, so pressing the pencil
                                    // opens the procedure without also inserting a call through
                                    // the row.
                                    WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder5, 201, "onclick", true);
                                    __builder5.AddAttribute(202, "b-6taxwrro1a");
                                    __builder5.OpenComponent<BbButton>(203);
                                    __builder5.AddComponentParameter(204, "Variant", ButtonVariant.Ghost);
                                    __builder5.AddComponentParameter(205, "Size", ButtonSize.Icon);
                                    __builder5.AddComponentParameter(206, "title", "Edit procedure");
                                    __builder5.AddComponentParameter(207, "AriaLabel", "Edit procedure " + name);
                                    __builder5.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(procedure, OpenProcedureAsync)));
                                    __builder5.AddAttribute(209, "ChildContent", (RenderFragment)(__builder6 =>
                                    {
                                        __builder6.OpenComponent<LucideIcon>(210);
                                        __builder6.AddComponentParameter(211, "Name", "pencil");
                                        __builder6.AddComponentParameter(212, "Size", 13);
                                        __builder6.CloseComponent();
                                    }));
                                    __builder5.CloseComponent();
                                    __builder5.CloseElement();
                                }));
                                __builder4.CloseComponent();
                            }
                            // The list is read a second time only to show the empty-state hint
                            // when no procedures exist.
                            if (ProcedureFiles().Count == 0)
                            {
                                __builder4.AddMarkupContent(213, "<div class=\"px-2 py-1.5 text-xs text-muted-foreground\" b-6taxwrro1a>No procedures yet.</div>");
                            }
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(214, "\n                                ");
                            __builder4.OpenComponent<BbDropdownMenuSeparator>(215);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(216, "\n                                ");
                            __builder4.OpenComponent<BbDropdownMenuItem>(217);
                            __builder4.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateProcedureAsync));
                            __builder4.AddAttribute(219, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<LucideIcon>(220);
                                __builder5.AddComponentParameter(221, "Name", "plus");
                                __builder5.AddComponentParameter(222, "Size", 13);
                                __builder5.AddComponentParameter(223, "Class", "mr-2 text-muted-foreground");
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(224, "\n                                    New procedure…\n                                ");
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }

                if (IsRunnable(active))
                {
                    __builder2.OpenComponent<BbButton>(225);
                    __builder2.AddComponentParameter(226, "Variant", ButtonVariant.Ghost);
                    __builder2.AddComponentParameter(227, "Size", ButtonSize.Icon);
                    __builder2.AddComponentParameter(228, "title", "Configure triggers");
                    __builder2.AddComponentParameter(229, "AriaLabel", "Configure triggers");
                    __builder2.AddComponentParameter(230, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scheduleOpen = true));
                    __builder2.AddAttribute(231, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<LucideIcon>(232);
                        __builder3.AddComponentParameter(233, "Name", "zap");
                        __builder3.AddComponentParameter(234, "Size", 13);
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }

                if (IsRunnable(active))
                {
                    __builder2.OpenElement(235, "span");
                    __builder2.AddAttribute(236, "data-tour", "run-test");
                    __builder2.AddAttribute(237, "title", _selectedProfile is null
                        ? "Add a device to run"
                        : $"Run on {_selectedProfile.Name}");
                    __builder2.AddAttribute(238, "b-6taxwrro1a");
                    __builder2.OpenComponent<BbSplitButton>(239);
                    __builder2.AddComponentParameter(240, "Variant", ButtonVariant.Default);
                    __builder2.AddComponentParameter(241, "Size", ButtonSize.Sm);
                    // Disabled until a profile exists. The dropdown still lists every profile for
                    // a one-off run.
                    __builder2.AddComponentParameter(242, "Disabled", _selectedProfile is null);
                    __builder2.AddComponentParameter(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunOnProfileAsync(active, _selectedProfile)));
                    __builder2.AddComponentParameter(244, "AriaLabel", $"Run on {_selectedProfile?.Name ?? "a device"}");
                    __builder2.AddComponentParameter(245, "DropdownAriaLabel", "Pick a profile to run on");
                    __builder2.AddAttribute(246, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<LucideIcon>(247);
                        __builder3.AddComponentParameter(248, "Name", "play");
                        __builder3.AddComponentParameter(249, "Size", 14);
                        __builder3.CloseComponent();
                    }));
                    __builder2.AddAttribute(250, "DropdownContent", (RenderFragment)(__builder3 =>
                    {
                        foreach (var p in DeviceProfiles.Profiles)
                        {
                            var isActive = p.Id == _selectedProfile?.Id;
                            __builder3.OpenComponent<BbSplitButtonItem>(251);
                            __builder3.AddComponentParameter(252, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For((active, p), RunActiveOnProfileAsync)));
                            __builder3.AddAttribute(253, "ChildContent", (RenderFragment)(__builder4 =>
                            {
                                __builder4.OpenComponent<ProfilePickerItem>(254);
                                __builder4.AddComponentParameter(255, "Profile", p);
                                __builder4.AddComponentParameter(256, "IsActive", isActive);
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                else
                {
                    // Utility files (rules, ui) are not tests — make that
                    // obvious instead of an empty toolbar.
                    __builder2.OpenElement(257, "span");
                    __builder2.AddAttribute(258, "class", "text-xs text-muted-foreground flex items-center gap-1.5");
                    __builder2.AddAttribute(259, "title", "Rules and ui files provide context to the agent; they aren't tests.");
                    __builder2.AddAttribute(260, "b-6taxwrro1a");
                    __builder2.OpenComponent<LucideIcon>(261);
                    __builder2.AddComponentParameter(262, "Name", "info");
                    __builder2.AddComponentParameter(263, "Size", 13);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(264, "\n                            Context only\n                        ");
                    __builder2.CloseElement();
                }
            }));
            __builder.CloseComponent();

            __builder.OpenElement(265, "div");
            __builder.AddAttribute(266, "class", "flex-1 min-h-0 flex flex-col overflow-hidden bg-background");
            __builder.AddAttribute(267, "b-6taxwrro1a");
            // The skeleton shows while the file is loading. Each editor only renders once cached
            // content exists.
            if (!_contentCache.TryGetValue(active.RelativePath, out var content))
            {
                __builder.OpenElement(268, "div");
                __builder.AddAttribute(269, "class", "p-12 space-y-3");
                __builder.AddAttribute(270, "aria-busy", "true");
                __builder.AddAttribute(271, "aria-label", "Opening the file");
                __builder.AddAttribute(272, "data-loading", "document");
                __builder.AddAttribute(273, "b-6taxwrro1a");
                __builder.OpenComponent<BbSkeleton>(274);
                __builder.AddComponentParameter(275, "Width", "40%");
                __builder.AddComponentParameter(276, "Height", "1.25rem");
                __builder.CloseComponent();
                __builder.AddMarkupContent(277, "\n                        ");
                __builder.OpenComponent<BbSkeleton>(278);
                __builder.AddComponentParameter(279, "Width", "90%");
                __builder.AddComponentParameter(280, "Height", "0.875rem");
                __builder.CloseComponent();
                __builder.AddMarkupContent(281, "\n                        ");
                __builder.OpenComponent<BbSkeleton>(282);
                __builder.AddComponentParameter(283, "Width", "80%");
                __builder.AddComponentParameter(284, "Height", "0.875rem");
                __builder.CloseComponent();
                __builder.AddMarkupContent(285, "\n                        ");
                __builder.OpenComponent<BbSkeleton>(286);
                __builder.AddComponentParameter(287, "Width", "85%");
                __builder.AddComponentParameter(288, "Height", "0.875rem");
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else if (active.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                __builder.OpenComponent<MarkdownEditor>(289);
                __builder.AddComponentParameter(290, "Content", content);
                __builder.AddComponentParameter(291, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleContentChanged(active, c)));
                __builder.AddComponentParameter(292, "ShowSource", _mdSource.Contains(active.RelativePath));
                __builder.AddComponentParameter(293, "HistoryChanged", EventCallback.Factory.Create<(bool CanUndo, bool CanRedo)>(this, OnEditorHistoryChanged));
                // Scroll offsets are kept per file, so switching tabs brings each editor back to
                // where it was left.
                __builder.AddComponentParameter(294, "ScrollTop", (double?)_scroll.Get(active.RelativePath));
                __builder.AddComponentParameter(295, "ScrollTopChanged", EventCallback.Factory.Create<double>(this, top => _scroll.Set(active.RelativePath, top)));
                __builder.AddComponentParameter(296, "ScrollKey", active.RelativePath);
                // The reference serves caret insertion and undo/redo. It only points at an editor
                // while a markdown file is shown.
                __builder.AddComponentReferenceCapture(297, __value => _mdEditor = (MarkdownEditor?)__value);
                __builder.CloseComponent();
            }
            else if (active.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                __builder.OpenComponent<CsvEditor>(298);
                __builder.AddComponentParameter(299, "File", active);
                __builder.AddComponentParameter(300, "Content", content);
                __builder.AddComponentParameter(301, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleContentChanged(active, c)));
                __builder.AddComponentParameter(302, "ScrollTop", (double?)_scroll.Get(active.RelativePath));
                __builder.AddComponentParameter(303, "ScrollTopChanged", EventCallback.Factory.Create<double>(this, top => _scroll.Set(active.RelativePath, top)));
                __builder.AddComponentParameter(304, "ScrollKey", active.RelativePath);
                __builder.CloseComponent();
            }
            else if (active.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                __builder.OpenComponent<TextEditor>(305);
                __builder.AddComponentParameter(306, "Content", content);
                __builder.AddComponentParameter(307, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleContentChanged(active, c)));
                __builder.AddComponentParameter(308, "ScrollTop", (double?)_scroll.Get(active.RelativePath));
                __builder.AddComponentParameter(309, "ScrollTopChanged", EventCallback.Factory.Create<double>(this, top => _scroll.Set(active.RelativePath, top)));
                __builder.AddComponentParameter(310, "ScrollKey", active.RelativePath);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<UnsupportedFileView>(311);
                __builder.AddComponentParameter(312, "File", active);
                __builder.AddComponentParameter(313, "OnOpenExternally", EventCallback.Factory.Create(this, () => OpenExternally(active)));
                __builder.CloseComponent();
            }
            __builder.CloseElement();

            // The generate link below is shown only for the UI description file.
            if (IsUiInformation(active))
            {
                __builder.OpenElement(314, "div");
                __builder.AddAttribute(315, "class", "shrink-0 border-t bg-background px-4 py-3 flex items-center justify-between gap-3");
                __builder.AddAttribute(316, "b-6taxwrro1a");
                __builder.AddMarkupContent(317, "<span class=\"text-xs text-muted-foreground\" b-6taxwrro1a>\n                        Rather not write it by hand? <span class=\"font-medium text-foreground\" b-6taxwrro1a>PromptForge</span> drafts your UI prompt from a description, ideally with screenshots.\n                    </span>\n                    ");
                __builder.OpenComponent<BbButton>(318);
                __builder.AddComponentParameter(319, "Variant", ButtonVariant.Default);
                __builder.AddComponentParameter(320, "Size", ButtonSize.Sm);
                __builder.AddComponentParameter(321, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    Nav.NavigateTo(
                        $"/tests/generate-ui?file={Uri.EscapeDataString(active.RelativePath)}")));
                __builder.AddAttribute(322, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<LucideIcon>(323);
                    __builder2.AddComponentParameter(324, "Name", "hammer");
                    __builder2.AddComponentParameter(325, "Size", 13);
                    __builder2.AddComponentParameter(326, "Class", "mr-1.5");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(327, "\n                        Forge from screenshots\n                    ");
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private Task InsertSelectedProcedureAsync((File Active, File Procedure) pair)
        => InsertProcedureAsync(pair.Active, pair.Procedure);

    private Task RunActiveOnProfileAsync((File Active, Profile P) run)
        => RunOnProfileAsync(run.Active, run.P);

    /// <summary>
    /// <c>.md</c> files in the project's <c>procedures/</c> folder — call
    /// targets for the insert-call menu.
    /// </summary>
    private IReadOnlyList<File> ProcedureFiles() =>
        Project.Current?.Procedures is { } procedures
            ? procedures.Nodes.OfType<File>().Where(f =>
                f.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)).ToList()
            : Array.Empty<File>();

    /// <summary>
    /// Inserts the procedure's call line at the caret of the open markdown editor, falling
    /// back to inserting it into the cached buffer when the editor doesn't take it.
    /// </summary>
    private async Task InsertProcedureAsync(File test, File procedure)
    {
        // The menu is closed first, so it does not stay open over the result toast or the error.
        _procOpen = false;
        try
        {
            var name = Path.GetFileNameWithoutExtension(procedure.Name);
            var procedureCall = ProcedureCall.Of(name, await procedure.ReadTextAsync());
            var call = procedureCall.Call;
            // The caret insert is tried first. When the editor is missing or refuses, the call
            // goes into the text through the normal edit path, which also schedules its write.
            if (_mdEditor is not null && await _mdEditor.TryInsertLineAtCaretAsync(procedureCall.Line))
            {
                ToastService.Success($"Inserted {call}");
                return;
            }

            // The cached text is used when present, so unsaved edits are built on and not replaced
            // by the disk copy.
            var content = _contentCache.TryGetValue(test.RelativePath, out var cached)
                ? cached
                : await test.ReadTextAsync();
            HandleContentChanged(test, procedureCall.InsertInto(content));
            ToastService.Success($"Inserted {call}");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't insert procedure call");
        }
    }

    private async Task OpenProcedureAsync(File procedure)
    {
        _procOpen = false;
        await HandleFileOpenAsync(procedure);
    }

    private async Task CreateProcedureAsync()
    {
        _procOpen = false;
        if (Project.Current is not { } project) return;
        try
        {
            // The procedures folder is created on first use, when the project has none yet.
            var dir = project.Procedures ?? await project.CreateFolderAsync("procedures");
            // A unique name avoids overwriting an earlier "new_procedure.md".
            var name = dir.NextUniqueName("new_procedure", ".md");
            var created = await dir.CreateFileAsync(name,
                "# New procedure\n# Parameters: [param1, param2]\n\n"
                + "<!-- Procedures are functions: write once, call from any test as\n"
                + "     `new_procedure[value1, value2]`. When the flow changes, fix it\n"
                + "     here once — every calling test picks it up. -->\n\n"
                + "1. Describe each step; reference parameters as {param1}.\n"
                + "2. The procedure is successful if …\n");
            // The new file opens in a tab at once, so the user can fill in the template.
            await HandleFileOpenAsync(created);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't create procedure");
        }
    }

    /// <summary>
    /// A relative path to open once the project has loaded; e.g. <c>?open=tests/checkout/verify_tax.md</c>.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "open")]
    public string? OpenPath { get; set; }

    protected override void OnParametersSet()
    {
        // A client-side NavigateTo with a new ?open= re-enters here — without this guard every
        // open could reopen a deliberately closed tab.
        if (string.IsNullOrEmpty(OpenPath) || OpenPath == _handledOpenPath) return;
        // When the project is not loaded yet, the path is left unmarked. A later parameter set can
        // still open it.
        if (Project.Current?.Find(OpenPath) is not File file) return;
        // The path is marked handled before the open starts. A parameter set that fires again
        // during the async load then does not open the file a second time.
        _handledOpenPath = OpenPath;
        // Fire-and-forget. Parameters must be set synchronously, and the load re-renders itself
        // through InvokeAsync when done.
        _ = HandleFileOpenAsync(file);
    }

    private string? _activeId
    {
        get => _tabs.ActiveId;
        set => _tabs.ActiveId = value;
    }

    /// <summary>
    /// Open files by relative path, held in the tab set.
    /// </summary>
    private List<string> _openIds => _tabs.OpenIds;

    /// <summary>
    /// <c>.md</c> test sources the user switched to their raw markdown, by relative path.
    /// Default is the preview.
    /// </summary>
    private HashSet<string> _mdSource => _tabs.SourceMode;

    /// <summary>
    /// Last edit-scroll offset per open file (by relative path), so each file
    /// reopens where its editor was left.
    /// </summary>
    private EditorScrollPositions _scroll => _tabs.Scroll;

    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
        _lastSeenProject = Project.Current;
        // Tabs belong to the project that was open when they were made.
        _tabs = TabState.For(Project.Current?.FullPath);

        // Preselect the first profile so the Run split-button works on first
        // paint; the "Run on …" label and disabled state follow automatically.
        _selectedProfile = DeviceProfiles.Profiles.FirstOrDefault();
        RefreshRunProfiles();
    }

    /// <summary>
    /// Reopens the tabs left from the previous session, prunes paths that have since
    /// been deleted outside the UI and reopens unsaved drafts.
    /// </summary>
    private async Task RestoreTabsAsync()
    {
        if (Project.Current is not { } project) return;
        // Drops persisted tab ids whose files were deleted outside the app while it was closed.
        _tabs.KeepOnly(id => project.Find(id) is File);

        // Remember what was in front BEFORE reopening drafts: a draft can
        // take the front spot, but a usable persisted active tab should win.
        var wasInFront = _activeId;
        await OpenDraftsAsync();
        // A ?open= link already chose the tab in front, and restoring the old active tab would
        // hide it.
        if (_handledOpenPath is not null) return;

        // With no persisted active tab, the draft that opened last stays in front.
        var active = wasInFront ?? _activeId;
        if (active is not null && project.Find(active) is File focus)
        {
            _activeId = active;
            await EnsureContentLoadedAsync(focus);
        }
    }

    /// <summary>
    /// Opens every unfinished-edit draft under the project root, so unsaved work survives a
    /// relaunch: the draft maps back to its real file (<c>project.Find</c>). A draft for a
    /// file that no longer exists is skipped.
    /// </summary>
    private async Task OpenDraftsAsync()
    {
        if (Project.Current is not { } project) return;
        try
        {
            foreach (var draftPath in File.EnumerateDraftPaths(project.FullPath))
            {
                var real = File.RealPathOfDraft(draftPath);
                // The path is made relative to the project and uses forward slashes, because Find
                // and every tab id use that form. On Windows GetRelativePath returns backslashes.
                var relative = Path.GetRelativePath(project.FullPath, real).Replace('\\', '/');
                // A draft whose real file is gone has nothing to map back to, so it is skipped and
                // stays on disk.
                if (project.Find(relative) is not File file) continue;
                await HandleFileOpenAsync(file);
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A best-effort restore.
        }
    }

    /// <summary>
    /// Unsaved files at or below <paramref name="node"/> — one file yields itself (or
    /// nothing, when clean), a folder yields its dirty descendants. Drives the run-while-dirty
    /// dialog so a folder run warns about every unsaved file under it, not just the folder.
    /// </summary>
    private List<File> DirtyUnder(Node node)
    {
        if (node is File file)
        {
            return _dirty.Contains(file.RelativePath) ? [file] : [];
        }

        // The trailing slash keeps a sibling with the same prefix out. Folder "tests/a" does not
        // collect "tests/ab/x.md".
        var prefix = node.RelativePath + "/";
        return _dirty.Where(p => p.StartsWith(prefix, StringComparison.Ordinal))
                     .Select(p => Project.Current?.Find(p) as File)
                     .Where(f => f is not null)
                     .Cast<File>()
                     .ToList();
    }

    private void RunConfirmCancel()
    {
        _runConfirm = null;
        StateHasChanged();
    }

    private async Task RunConfirmWithoutSavingAsync()
    {
        // The confirm is cleared before proceeding, so the dialog disappears and a double click
        // cannot start the run twice.
        if (_runConfirm is not { } confirm) return;
        _runConfirm = null;
        await confirm.Proceed();
    }

    private async Task RunConfirmSaveAndRunAsync()
    {
        if (_runConfirm is not { } rc) return;
        _runConfirm = null;
        // Files are saved one by one before the run, so the run does not start until every write
        // has finished.
        foreach (var file in rc.Dirty)
        {
            await SaveFileAsync(file);
        }
        await rc.Proceed();
    }

    private void RefreshRunProfiles()
    {
        // Profiles without an icon fall back to "monitor", so the tree's run menu always has an
        // icon to draw.
        _runProfiles = DeviceProfiles.Profiles
            .Select(p => (p.Id, p.Name, Icon: p.Icon ?? "monitor"))
            .ToList();
    }

    /// <summary>
    /// Test conventions with no runnable content — rules/ui context files, not a test, so
    /// the Run control is swapped for an informational hint instead of a dead button.
    /// </summary>
    private static bool IsRunnable(File file) =>
        Path.GetFileNameWithoutExtension(file.Name).ToLowerInvariant() is not ("rules" or "ui");

    /// <summary>The project's UI description (<c>ui.md</c>) — screenshots draft it.</summary>
    private static bool IsUiInformation(File file) =>
        Path.GetFileNameWithoutExtension(file.Name).ToLowerInvariant() == "ui";

    private async Task HandleRunRequestedAsync((Node Path, string ProfileId) req)
    {
        // Utility files (rules, ui) can't meaningfully run — ignore stray calls.
        if (req.Path is File test && !IsRunnable(test)) return;
        // A profile id that no longer exists ignores the request without starting anything.
        if (DeviceProfiles.FindById(req.ProfileId) is not { } profile) return;
        try
        {
            await RunOnProfileAsync(req.Path, profile);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't start the run");
        }
    }

    private void OnProjectChanged()
    {
        // The event can be raised off the renderer's sync context, so state changes and the
        // re-render go through InvokeAsync.
        InvokeAsync(() =>
        {
            // The event also fires for changes inside the same project. Tabs and caches are reset
            // only when the project instance itself changes.
            if (!ReferenceEquals(_lastSeenProject, Project.Current))
            {
                _lastSeenProject = Project.Current;
                // The new project's own persisted tabs — never another project's.
                _tabs = TabState.For(Project.Current?.FullPath);
                // The cached content and dirty marks are keyed by relative paths of the old
                // project. Kept, they would show or save the old project's text under the same
                // path in the new one.
                _contentCache.Clear();
                _dirty.Clear();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// The fragment is built once and cached. The fields it reads, such as _activeId and
    /// _runProfiles, are read each time it renders, so it still shows current state.
    /// </summary>
    private RenderFragment SidebarPane => _sidebarPane ??= __builder2 =>
    {
        __builder2.OpenComponent<FileTree>(328);
        // The fragment renders only through BuildRenderTree, which returns early while no project
        // is loaded, so Current is set here.
        __builder2.AddComponentParameter(329, "Root", Project.Current!.Tests);
        __builder2.AddComponentParameter(330, "SearchPlaceholder", "Find test…");
        __builder2.AddComponentParameter(331, "ActivePath", _activeId);
        __builder2.AddComponentParameter(332, "OnFileOpen", EventCallback.Factory.Create<File>(this, HandleFileOpenAsync));
        __builder2.AddComponentParameter(333, "OnPathChanged", EventCallback.Factory.Create<(string Old, string New)>(this, HandlePathChanged));
        __builder2.AddComponentParameter(334, "OnPathDeleted", EventCallback.Factory.Create<string>(this, HandlePathDeleted));
        __builder2.AddComponentParameter(335, "NewFileContent", "# New test\n\n## Preconditions\n- Describe what must already be true (app open, user logged out, …)\n\n## Steps\n1. Describe each action the agent should take, paired with what to expect.\n2. If the test needs credentials, reference them — e.g. \"Read the QA\n   credentials from secrets/credentials.txt\" — never write them here.\n3. Reusable sequences live in procedures/ — call them like\n   `login_to_ui[username, password]`.\n\n## Postconditions\n- Describe what success looks like at the end.\n");
        __builder2.AddComponentParameter(336, "QuickCreateFiles", ProjectScaffold.TestConventionFiles);
        __builder2.AddComponentParameter(337, "ForgeHref", "/tests/generate-test");
        __builder2.AddComponentParameter(338, "AllowCopyPaste", true);
        __builder2.AddComponentParameter(339, "RunProfiles", _runProfiles);
        __builder2.AddComponentParameter(340, "OnRunRequested", EventCallback.Factory.Create<(Node Path, string ProfileId)>(this, HandleRunRequestedAsync));
        __builder2.CloseComponent();
    };

    private async Task HandleFileOpenAsync(File file)
    {
        if (!_openIds.Contains(file.RelativePath))
        {
            _openIds.Add(file.RelativePath);
        }
        _activeId = file.RelativePath;
        await EnsureContentLoadedAsync(file);
    }

    private async Task HandleTabChangeAsync(string value)
    {
        _activeId = value;

        if (Project.Current?.Find(value) is File file)
            await EnsureContentLoadedAsync(file);
    }

    private async Task HandleCloseTabAsync(string id)
    {
        // A dirty tab is not closed here. The confirm dialog decides whether to save, discard or
        // cancel, and the close happens in its handlers.
        if (_dirty.Contains(id))
        {
            _confirmCloseId = id;
            return;
        }
        // A clean tab still flushes, which writes any pending debounced autosave write for it
        // before its cache entry is dropped.
        await FlushDraftAsync(id);
        // An autosaved edit that met a change on disk keeps its tab, so Overwrite still finds it.
        if (_diskConflict?.RelativePath == id) return;
        CloseTabNow(id);
    }

    private async Task ConfirmCloseSaveAsync()
    {
        var id = _confirmCloseId;
        if (id is null) return;
        if (Project.Current?.Find(id) is File file)
        {
            // Save first, then close. The save reads the cached content, which CloseTabNow
            // removes.
            await SaveFileAsync(file);
        }
        _confirmCloseId = null;
        // A save that did not land (the file changed on disk, or the write failed) leaves the edit
        // dirty. Its tab stays open then, so the conflict dialog's Overwrite still finds the edit.
        if (Project.Current?.Find(id) is not File || !_dirty.Contains(id)) CloseTabNow(id);
    }

    private void ConfirmCloseDiscard()
    {
        var id = _confirmCloseId;
        if (id is null) return;
        // Discard cancels the pending write first, then deletes the draft. In the reverse order a
        // late draft write could bring the discarded edit back.
        if (_pendingSaves.TryGetValue(id, out var pending))
        {
            pending.Cancel();
            pending.Dispose();
            _pendingSaves.Remove(id);
        }
        if (Project.Current?.Find(id) is File f)
        {
            f.DeleteDraft();
        }
        _confirmCloseId = null;
        CloseTabNow(id);
    }

    private void ConfirmCloseCancel()
    {
        _confirmCloseId = null;
    }

    private void CloseTabNow(string id)
    {
        var index = _openIds.IndexOf(id);
        // Closing an id that is not open does nothing. This happens when the dialog answers for a
        // tab that has already gone.
        if (index < 0) return;
        _openIds.RemoveAt(index);
        _contentCache.Remove(id);
        _dirty.Remove(id);
        _scroll.Remove(id);
        if (_activeId == id)
        {
            // Focus moves to the tab that took the closed tab's place, or to the new last tab when
            // the closed one was last. Example: closing index 2 of [a, b, c] leaves [a, b] and
            // selects b. Closing index 0 of [a, b, c] selects b.
            _activeId = _openIds.Count == 0
                ? null
                : _openIds[Math.Min(index, _openIds.Count - 1)];
        }
    }

    /// <summary>
    /// Closes every open tab matching <paramref name="shouldClose"/>. Tabs with unsaved edits
    /// are flushed to their draft (not discarded — this is not the destructive single-tab
    /// close-confirm path); dirty bookkeeping for them is cleared. The previously active tab
    /// is kept as the active — or the last surviving tab, only when it was itself closed.
    /// </summary>
    private async Task CloseWhereAsync(Func<string, bool> shouldClose)
    {
        var anchor = _activeId;
        // The ids to close are snapshot before any await. Draft flushing yields, and the open list
        // must not be enumerated lazily across those awaits.
        var closed = _openIds.Where(shouldClose).ToList();
        foreach (var id in closed)
        {
            await FlushDraftAsync(id);
        }

        // The predicate is evaluated again here, over the live list. Callers pass predicates that
        // give the same answer each time, such as a fixed set or a comparison with a fixed id.
        _openIds.RemoveAll(id => shouldClose(id));
        foreach (var id in closed)
        {
            _contentCache.Remove(id);
            _dirty.Remove(id);
            _scroll.Remove(id);
        }

        // The active tab survives unless it was itself closed. Then focus goes to the last
        // remaining tab. Example: tabs [a, b, c] with b active, close-others on c keeps [c] and
        // makes c active.
        if (anchor is null || !shouldClose(anchor))
        {
            return;
        }

        _activeId = _openIds.Count == 0 ? null : _openIds[^1];
    }

    private Task HandleCloseOthersAsync(string keep)
        => CloseWhereAsync(id => id != keep);

    private Task HandleCloseToTheRightAsync(string from)
    {
        var index = _openIds.IndexOf(from);
        // A tab id that is not open closes nothing.
        if (index < 0) return Task.CompletedTask;
        // The tabs to the right are copied into a set before closing. A lazy Skip over _openIds
        // would change its answer while RemoveAll shrinks the list. Example: [a, b, c, d] from b
        // closes {c, d}.
        var rightOfIt = _openIds.Skip(index + 1).ToHashSet(StringComparer.Ordinal);
        return CloseWhereAsync(rightOfIt.Contains);
    }

    private Task HandleCloseAllAsync()
        => CloseWhereAsync(_ => true);

    private async Task EnsureContentLoadedAsync(File file)
    {
        // A cache hit means the file is already loaded, and it may hold unsaved edits. Loading
        // again would overwrite them with the disk or draft text.
        if (_contentCache.ContainsKey(file.RelativePath)) return;
        try
        {
            // A leftover draft of unsaved edits wins over the (possibly newer)
            // disk copy — reopening the project shows the work done last time.
            if (file.HasDraft)
            {
                _contentCache[file.RelativePath] = await file.ReadDraftAsync();
                // A restored draft is unsaved work, so the file is marked dirty. That keeps Save
                // enabled and the close-confirm active until the draft is written for real.
                _dirty.Add(file.RelativePath);
            }
            else
            {
                _contentCache[file.RelativePath] = await file.ReadTextAsync();
            }

            // The revision on disk right now: what this edit was based on.
            // Saving checks it again and refuses to overwrite a foreign change.
            _diskRevisions[file.RelativePath] = await DiskRevisionAsync(file);
            // The content can arrive after an await outside a UI event, so the re-render is
            // marshalled through InvokeAsync instead of waiting for the next render.
            await InvokeAsync(StateHasChanged);
        }
        catch (ProjectOperationException ex)
        {
            ToastService.Error(ex.Message, $"Couldn't read {file.RelativePath}");
        }
    }

    private void HandleContentChanged(File file, string content)
    {
        _contentCache[file.RelativePath] = content;
        // With autosave on, the debounced write goes straight to the file, so the edit is never
        // marked dirty. The Save and Revert controls stay hidden.
        if (!_autosave)
        {
            _dirty.Add(file.RelativePath);
        }
        // Every edit is scheduled. Whether it becomes a file write or a draft write is decided by
        // the autosave value at this moment.
        ScheduleWrite(file, content);
    }

    /// <summary>
    /// One pending write per file: a new edit cancels the previous pending write,
    /// so every save carries the latest content. Autosave writes to disk;
    /// otherwise the edit is held as a draft and written on an explicit save.
    /// </summary>
    private void ScheduleWrite(File file, string content)
    {
        // Only one pending write per path. The old source is cancelled before the new one is
        // stored, so at most one delayed write per file can still run.
        if (_pendingSaves.TryGetValue(file.RelativePath, out var old))
        {
            old.Cancel();
            old.Dispose();
        }

        var cts = new CancellationTokenSource();
        _pendingSaves[file.RelativePath] = cts;

        // The autosave flag is captured now, not read after the delay. An edit typed with autosave
        // off therefore still goes to the draft even if autosave is switched on during the 300 ms
        // wait.
        _ = WriteAfterDelayAsync(file, content, _autosave, cts.Token);
    }

    private async Task WriteAfterDelayAsync(File file, string content, bool autosave, CancellationToken cancellationToken)
    {
        try
        {
            // Debounce. Each keystroke restarts the 300 ms wait, so a burst of typing produces one
            // write with the final text, not one write per key.
            await Task.Delay(SaveDebounceMs, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Task.Delay can finish just as the token is cancelled. This second check stops a
        // superseded edit from being written after a newer one replaced it.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            if (!autosave)
            {
                await file.WriteDraftAsync(content, cancellationToken);
                return;
            }

            await WriteFileAsync(file, content, cancellationToken);
        }
        catch (TaskCanceledException)
        {
        }
        catch (ProjectOperationException ex)
        {
            ToastService.Error(ex.Message, $"Couldn't save {file.RelativePath}");
        }
    }

    /// <summary>
    /// Persists the unsaved edit of a tab as a draft (best-effort), or with autosave on writes
    /// its pending edit to the file — called when a tab closes or the component disposes, so the
    /// edit survives a restart.
    /// </summary>
    private Task FlushDraftAsync(string relativePath)
    {
        // The pending debounced write is cancelled first, so it cannot land after this flush and
        // overwrite the draft with older content.
        var pending = _pendingSaves.TryGetValue(relativePath, out var cts);
        if (pending)
        {
            cts!.Cancel();
            cts.Dispose();
            _pendingSaves.Remove(relativePath);
        }

        // Autosave leaves no draft to flush: edits are never marked dirty while it is on. An
        // autosaved edit still waiting out its delay is written to the file now, so closing its tab
        // keeps it; any other autosaved edit is already on disk.
        if (_autosave)
            return pending && _contentCache.TryGetValue(relativePath, out var typed) && Project.Current?.Find(relativePath) is File edited
                ? WriteFileSafeAsync(edited, typed)
                : Task.CompletedTask;
        if (!_dirty.Contains(relativePath)) return Task.CompletedTask;
        if (Project.Current?.Find(relativePath) is not File file) return Task.CompletedTask;
        if (!_contentCache.TryGetValue(relativePath, out var content)) return Task.CompletedTask;

        return WriteDraftSafeAsync(file, content);
    }

    private static async Task WriteDraftSafeAsync(File file, string content)
    {
        try
        {
            await file.WriteDraftAsync(content);
        }
        catch (ProjectOperationException)
        {
            // Best-effort: a failed draft write shouldn't block closing or navigating away.
        }
    }

    private async Task WriteFileSafeAsync(File file, string content)
    {
        try
        {
            await WriteFileAsync(file, content);
        }
        catch (ProjectOperationException ex)
        {
            // As for a debounced write, a failed save is told, and closing the tab goes on.
            ToastService.Error(ex.Message, $"Couldn't save {file.RelativePath}");
        }
    }

    /// <summary>
    /// Flushes a draft for every dirty open file — the dispose safety net, so a close
    /// never drops unsaved edits.
    /// </summary>
    private async Task FlushAllDraftsAsync()
    {
        // The dirty set is copied first, so flushing cannot change the set being enumerated.
        foreach (var path in _dirty.ToList())
        {
            await FlushDraftAsync(path);
        }
    }

    private async Task SetAutosaveAsync(bool on)
    {
        _autosave = on;
        // Turning autosave off writes nothing. Later edits go to drafts.
        if (!_autosave) return;
        // Turning autosave on saves every held edit at once. The copy is needed because each
        // successful save removes its path from _dirty.
        foreach (var path in _dirty.ToList())
        {
            if (Project.Current?.Find(path) is File file)
            {
                await SaveFileAsync(file);
            }
        }
    }

    private async Task ConfirmRevertAsync()
    {
        if (_revertConfirm is not { } file) return;
        _revertConfirm = null;
        await RevertFileAsync(file);
    }

    /// <summary>
    /// Returns null when the store cannot read the file. The saved basis for that path is then
    /// null, not an exception.
    /// </summary>
    private static async Task<Revision?> DiskRevisionAsync(File file)
    {
        try
        {
            var active = ProjectRoot.Of(file.Root.FullPath);
            var document = await ProjectFileStore.ReadAsync(active, file.RelativePath);
            return document.Revision;
        }
        catch (ProjectOperationException)
        {
            return null;
        }
    }

    private async Task OverwriteOnDiskAsync()
    {
        if (_diskConflict is not { } file) return;
        // The conflict is cleared before any await, so the dialog closes at once and a second
        // click finds nothing to act on.
        _diskConflict = null;
        // Adopt the current disk revision as the basis; the save then overwrites knowingly.
        _diskRevisions[file.RelativePath] = await DiskRevisionAsync(file);
        await SaveFileAsync(file);
    }

    private async Task ReloadFromDiskAsync()
    {
        if (_diskConflict is not { } file) return;
        // The conflict is cleared first for the same reason as Overwrite. Reverting then drops the
        // local edit and its draft in favour of the disk copy.
        _diskConflict = null;
        await RevertFileAsync(file);
    }

    private async Task RevertFileAsync(File file)
    {
        if (_pendingSaves.TryGetValue(file.RelativePath, out var cts))
        {
            await cts.CancelAsync();
            cts.Dispose();
            _pendingSaves.Remove(file.RelativePath);
        }

        // The pending write was cancelled just before this, so a late draft write cannot recreate
        // the draft right after it is deleted.
        file.DeleteDraft();
        _dirty.Remove(file.RelativePath);
        // Removing the cached text is what makes the load below read the disk copy again.
        // EnsureContentLoadedAsync returns early on a cache hit.
        _contentCache.Remove(file.RelativePath);

        await EnsureContentLoadedAsync(file);
        StateHasChanged();
    }

    /// <summary>Tracks the editor's undo/redo availability for the toolbar buttons.</summary>
    private void OnEditorHistoryChanged((bool CanUndo, bool CanRedo) state)
    {
        _canUndo = state.CanUndo;
        _canRedo = state.CanRedo;
        StateHasChanged();
    }

    /// <summary>Toolbar command — applies through the editor's own bridge, not a keyboard chord.</summary>
    private Task UndoAsync() => _mdEditor?.UndoAsync() ?? Task.CompletedTask;

    private Task RedoAsync() => _mdEditor?.RedoAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Command+S / Ctrl+S pressed while the editor has focus. No-ops when the active tab
    /// has no unsaved changes.
    /// </summary>
    [JSInvokable("OnSaveShortcut")]
    public async Task OnSaveShortcutAsync()
    {
        // The shortcut does nothing without an active, existing, dirty file, so a stray Ctrl+S
        // never rewrites an unchanged file.
        if (_activeId is null ||
            Project.Current?.Find(_activeId) is not File file ||
            !_dirty.Contains(file.RelativePath))
        {
            return;
        }

        await SaveFileAsync(file);
        // The shortcut comes from JS, outside a Blazor event, so the re-render has to be requested
        // here.
        StateHasChanged();
    }

    private async Task SaveFileAsync(File file)
    {
        // A file whose content was never loaded has no edit to save, so nothing is written.
        if (!_contentCache.TryGetValue(file.RelativePath, out var content)) return;

        // The pending debounced write is cancelled before the explicit save. Otherwise it could
        // later write an older draft or older content after this save.
        if (_pendingSaves.TryGetValue(file.RelativePath, out var cts))
        {
            await cts.CancelAsync();
            cts.Dispose();
            _pendingSaves.Remove(file.RelativePath);
        }

        try
        {
            // Keep the unsaved work on disk if the file changed under us — clearing
            // it would silently discard the very edit the conflict dialog offers.
            if (!await WriteFileAsync(file, content)) return;

            // The draft is deleted only after a successful write. Deleting it first would lose the
            // edit if the write then threw.
            file.DeleteDraft();
            _dirty.Remove(file.RelativePath);
        }
        catch (ProjectOperationException ex)
        {
            ToastService.Error(ex.Message, $"Couldn't save {file.RelativePath}");
        }
    }

    private void SetMdSource(string relativePath, bool preview)
    {
        if (preview) _mdSource.Add(relativePath);
        else _mdSource.Remove(relativePath);
    }

    private void OpenExternally(File file)
    {
        try
        {
            ShellLauncher.OpenWithDefaultApp(file.FullPath);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't open file");
        }
    }

    private async Task RunOnProfileAsync(Node node, Profile? profile)
    {
        // There is no profile when none is configured. The Run button is disabled then, and this
        // guards the other callers.
        if (profile is null) return;

        // Unsaved edits under the node (one file, or any dirty file in a folder) would
        // vanish when the navigation recreates the page, so gate the run behind the
        // save-and-run / run-without-saving choice phrased for what's actually unsaved.
        var dirty = DirtyUnder(node);
        // The confirm holds the exact dirty list, so the dialog count and the save-and-run step
        // cover the same files.
        if (dirty.Count > 0)
        {
            // The navigation is captured as a closure, so both dialog answers resume the same run
            // with the same node and profile.
            _runConfirm = new RunConfirm(dirty, () => NavigateToRunAsync(node, profile));
            StateHasChanged();
            return;
        }

        await NavigateToRunAsync(node, profile);
    }

    private Task NavigateToRunAsync(Node node, Profile profile)
    {
        if (Project.Current is null) return Task.CompletedTask;

        // The chosen profile becomes the default for the split button's main action next time.
        _selectedProfile = profile;

        // Hand the node off as an escaped path/profile pair on the /runs route.
        var path = Uri.EscapeDataString(node.FullPath);
        var profileId = Uri.EscapeDataString(profile.Id);
        Nav.NavigateTo($"/runs?profile={profileId}&target={path}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rewrites the tracking state after a rename or move: each open file that lived on
    /// the old path now lives on the new path, and a folder rename carries over the tabs
    /// (prefix paths) under it. Content, source-mode and scroll bookkeeping follow.
    /// </summary>
    private void HandlePathChanged((string Old, string New) e)
    {
        var (oldPath, newPath) = e;

        for (int i = 0; i < _openIds.Count; i++)
        {
            if (_openIds[i] == oldPath)
            {
                _openIds[i] = newPath;
            }
            else if (_openIds[i].StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))
            {
                // The path keeps its part under the renamed folder. Example: old "tests/a", new
                // "tests/b", "tests/a/x.md" becomes "tests/b/x.md".
                _openIds[i] = newPath + _openIds[i][oldPath.Length..];
            }
        }
        if (_activeId == oldPath)
        {
            _activeId = newPath;
        }
        else if (_activeId is not null && _activeId.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))
        {
            _activeId = newPath + _activeId[oldPath.Length..];
        }

        // The content cache, dirty marks, disk revisions, source mode and scroll position follow the
        // new path, so a save there checks the revision the file was read at. Pending saves are not
        // remapped here.
        RemapDict(_contentCache, oldPath, newPath);
        RemapSet(_dirty, oldPath, newPath);
        RemapDict(_diskRevisions, oldPath, newPath);
        RemapSet(_mdSource, oldPath, newPath);
        _scroll.Move(oldPath, newPath);
    }

    private void HandlePathDeleted(string path)
    {
        // A folder delete closes every tab under it, not just a tab with the folder's own path.
        _openIds.RemoveAll(o => IsSelfOrDescendant(o, path));
        if (_activeId is not null && IsSelfOrDescendant(_activeId, path))
        {
            // If the active tab was deleted, the last remaining tab becomes active, or null when
            // none remain.
            _activeId = _openIds.LastOrDefault();
        }
        foreach (var k in _contentCache.Keys.Where(k => IsSelfOrDescendant(k, path)).ToList())
        {
            _contentCache.Remove(k);
        }

        _mdSource.RemoveWhere(p => IsSelfOrDescendant(p, path));
        _scroll.RemoveUnder(path);
    }

    /// <summary>
    /// Matches the path itself or anything under it. Example: ancestor "tests/a" matches "tests/a"
    /// and "tests/a/x.md" but not "tests/ab.md".
    /// </summary>
    private static bool IsSelfOrDescendant(string candidate, string ancestor)
        => candidate == ancestor || candidate.StartsWith(ancestor + "/", StringComparison.OrdinalIgnoreCase);

    private static void RemapSet(HashSet<string> set, string oldPrefix, string newPrefix)
    {
        // The matches are copied with ToList before the set is changed. Mutating a HashSet while
        // enumerating it throws.
        foreach (var s in set.Where(s => s == oldPrefix || s.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            set.Remove(s);
            // The exact match takes the new path as is. A descendant keeps its suffix after the
            // old prefix.
            set.Add(s == oldPrefix ? newPrefix : newPrefix + s[oldPrefix.Length..]);
        }
    }

    private static void RemapDict<TValue>(Dictionary<string, TValue> dict, string oldPrefix, string newPrefix)
    {
        // The keys are copied for the same reason. A Dictionary cannot be changed while its Keys
        // are enumerated.
        foreach (var key in dict.Keys.Where(k => k == oldPrefix || k.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var value = dict[key];
            dict.Remove(key);
            var newKey = key == oldPrefix ? newPrefix : newPrefix + key[oldPrefix.Length..];
            dict[newKey] = value;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Each JS call can fail during prerender or after a disconnect. The catch covers
                // them all, so the tab restore below still runs.
                await JS.InvokeVoidAsync("taskSearch.enableHorizontalTabbarScroll");
                // Command+S / Ctrl+S while the editor has focus saves the active file.
                _saveShortcutRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("taskSearch.installSaveShortcut", _saveShortcutRef);
                if (await JS.InvokeAsync<bool>("taskSearch.isMac"))
                {
                    // Tooltips show ⌘ in place of Ctrl on macOS. A re-render updates labels that
                    // were already drawn.
                    _modKey = "⌘";
                    StateHasChanged();
                }
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException)
            {
                // JS unavailable (prerendering) or disconnected.
            }

            // Tabs are restored after the first render, when the component can re-render through
            // InvokeAsync as each file loads.
            await RestoreTabsAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Last chance to persist unsaved edits — a close mustn't drop them.
        await FlushAllDraftsAsync();
        // Unsubscribing stops a project change from re-rendering a disposed page.
        Project.Changed -= OnProjectChanged;
        foreach (var path in _pendingSaves.Keys.ToList())
        {
            try
            {
                // An autosaved edit still waiting out its delay is written now, so leaving the page keeps it.
                await FlushDraftAsync(path);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
            }
        }
        _pendingSaves.Clear();
        try
        {
            // The shortcut is removed before the object reference is disposed, so the JS handler
            // cannot call into a released reference.
            await JS.InvokeVoidAsync("taskSearch.removeSaveShortcut");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
        _saveShortcutRef?.Dispose();
    }

    private sealed record RunConfirm(IReadOnlyList<File> Dirty, Func<Task> Proceed)
    {
        /// <summary>
        /// Count feeds the run warning dialog and always equals the number of files that
        /// save-and-run will save.
        /// </summary>
        public int Count => Dirty.Count;
    }
}
