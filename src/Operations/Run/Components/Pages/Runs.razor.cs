using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Projects.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Pages;

[Route("/runs")]
public class Runs : ComponentBase, IDisposable
{
    private const string DownloadsView = "downloads";

    public const string ReportView = "report";

    private RunHistoryReader _history = null!;
    private LiveRunState _live = null!;
    private RunServiceFollower _follower = null!;
    private RunStartFlow _starts = null!;
    private ReportExportRunner _exports = null!;
    private ConversationPaneBuilder _panes = null!;

    private RenderFragment? _sidebarPane;
    // - header actions -------------------------------------------------------

    // The management-report editor replaces the page while open.
    private bool _showManagementReport;

    // - run context menu -----------------------------------------------------

    private RunSummary? _menuRun;
    private TestSummary? _menuTest;
    private double _menuX;
    private double _menuY;
    /// <summary>The open run's rerun actions.</summary>
    private RerunRoute _menuRerunAll = new RerunRoute.Refused("This run recorded no target — it predates rerun support");
    private RerunRoute _menuRerunFailed = new RerunRoute.Refused("No test of this run failed or broke");
    /// <summary>The open test's rerun action.</summary>
    private RerunRoute _menuRerunTest = new RerunRoute.Refused("No test file is known for this folder");

    // - confirmations: delete a run ------------------------------------------

    private RunSummary? _confirmDelete;

    // - confirmations: cancel a live run -------------------------------------

    private Services.Runs.Run? _confirmCancel;

    private RunSummary? _selectedRun;
    private TestSummary? _selectedTest;
    private TestSummary? _summaryEntry;
    private string? _handledSelection;
    private IReadOnlyList<ConversationMessage> _historyConvo = [];

    [Parameter]
    [SupplyParameterFromQuery(Name = "run")]
    public string? RunParam { get; set; }

    /// <summary>"downloads" opens the downloaded-files view of the run named in <see cref="RunParam"/>.</summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "view")]
    public string? ViewParam { get; set; }

    // Start requests carry the run in the query string.
    [SupplyParameterFromQuery]
    public string? Profile { get; set; }

    [SupplyParameterFromQuery]
    public string? Target { get; set; }

    [SupplyParameterFromQuery]
    public string? Plan { get; set; }

    [Inject]
    private ReportExportService Exporter { get; set; } = null!;

    [Inject]
    private ExecutionReportService ExecutionReports { get; set; } = null!;

    [Inject]
    private RunSearchState SearchState { get; set; } = null!;

    [Inject]
    private IntegrationConnectService Integrations { get; set; } = null!;

    [Inject]
    private ToastService ToastService { get; set; } = null!;

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private DeviceStateResolver DeviceStates { get; set; } = null!;

    [Inject]
    private DriverService Drivers { get; set; } = null!;

    [Inject]
    private DeviceProfileService Profiles { get; set; } = null!;

    [Inject]
    private RunReportStore Reports { get; set; } = null!;

    [Inject]
    private PlanRunStarter PlanStarter { get; set; } = null!;

    [Inject]
    private RunHostService RunService { get; set; } = null!;

    [Inject]
    private IRunQueue RunsSvc { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IShellLauncher ShellLauncher { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    private List<RunSummary> _runs = [];

    private readonly HashSet<string> _expandedRuns = new(StringComparer.Ordinal);

    // The search and the source aside's state survive leaving the page: the search lives in the
    // shell's SearchState, the aside's in the page-aside memory.
    private RunSearch _search = RunSearch.None;
    private PageAsideState _sourceAside = new();
    /// <summary>
    /// The run whose test files the source aside shows while a test report or conversation is open.
    /// Not while a live conversation or the download view is open.
    /// </summary>
    private RunSummary? SourceAsideRun
    {
        get
        {
            // The aside belongs to history views only. It is hidden for a live conversation and
            // for the downloads view.
            if (_live.Active != null || _showingDownloads)
            {
                return null;
            }

            // Only while a conversation or a test report is open.
            if (!_showingConversation && _selectedTest == null)
            {
                return null;
            }

            var run = _selectedRun;
            // The aside is shown only for runs where at least one test knows its source file.
            return run is not null && run.Tests.Any(t => t.SourcePath is not null) ? run : null;
        }
    }

    // - rendering ------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Runs")));
        builder.CloseComponent();
        // With no project open, only the title is rendered.
        if (Project.Current is null)
        {
            return;
        }

        builder.OpenComponent<SectionContent>(3);
        builder.AddComponentParameter(4, "SectionName", "shell-sidebar-pane");
        builder.AddComponentParameter(5, "ChildContent", SidebarPane);
        builder.CloseComponent();

        // The editor replaces the page, but the sidebar section is set above it, so the runs list
        // remains.
        if (_showManagementReport)
        {
            builder.OpenComponent<ManagementReportEditor>(6);
            builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create(this, () => _showManagementReport = false));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<CascadingValue<PageAsideState>>(8);
        // A null value tells the descendants that no aside is showing. The remembered state itself
        // is kept.
        builder.AddComponentParameter(9, "Value", SourceAsideRun is not null ? _sourceAside : null);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();

        RenderContextMenus(builder);
        RenderDialogs(builder);
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "flex flex-col h-full min-h-0");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "bridavan-runs-header");
        builder.OpenComponent<RunPicker>(15);
        builder.AddComponentParameter(16, "Runs", _runs);
        builder.AddComponentParameter(17, "Search", _search);
        builder.AddComponentParameter(18, "SelectedRun", _selectedRun);
        builder.AddComponentParameter(19, "SelectedTest", _selectedTest);
        builder.AddComponentParameter(20, "ActiveRun", _live.Active);
        builder.AddComponentParameter(21, "ShowingConversation", _showingConversation);
        builder.AddComponentParameter(22, "ShowingSummary", _showingSummary);
        builder.AddComponentParameter(23, "OnSelectActive", EventCallback.Factory.Create<Services.Runs.Run>(this, SelectActiveAsync));
        builder.AddComponentParameter(24, "OnSelectRun", EventCallback.Factory.Create<RunSummary>(this, PickHistoryRunAsync));
        builder.AddComponentParameter(25, "OnSelectConversation", EventCallback.Factory.Create<RunSummary>(this, SelectHistoryConversationAsync));
        builder.AddComponentParameter(26, "OnSelectSummary", EventCallback.Factory.Create<RunSummary>(this, SelectSummaryAsync));
        builder.AddComponentParameter(27, "OnSelectTest", EventCallback.Factory.Create<TestSummary>(this, SelectTestAsync));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(29);
        builder.AddComponentParameter(30, "Title", "Runs");
        builder.AddComponentParameter(31, "Description", "Live and past runs with a report per test.");
        builder.AddAttribute(32, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "bridavan-aside-host flex flex-1 min-h-0");
        if (_live.Active is { } active)
        {
            RenderLiveRun(builder, active);
        }
        else
        {
            RenderHistory(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(33);
        builder.AddComponentParameter(34, "title", "Create a management report over a date range");
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showManagementReport = true));
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(37);
            content.AddComponentParameter(38, "Name", "file-chart-column");
            content.AddComponentParameter(39, "Size", 14);
            content.AddComponentParameter(40, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(41, "Generate Management Report");
        }));
        builder.CloseComponent();
    }

    private void RenderLiveRun(RenderTreeBuilder builder, Services.Runs.Run active)
    {
        builder.OpenElement(45, "section");
        builder.AddAttribute(46, "class", "flex-1 min-w-0 flex flex-col min-h-0 bg-background");
        if (ConversationPaneBuilder.Outcome(active) is { } outcome)
        {
            builder.OpenComponent<BbAlert>(47);
            builder.AddComponentParameter(48, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(49, "Class", "m-3 w-auto");
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(51);
                alert.AddComponentParameter(52, "Class", "break-words");
                alert.AddAttribute(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, outcome)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<ConversationPane>(55);
        builder.AddComponentParameter(56, "Pane", LivePane(active));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenElement(57, "section");
        builder.AddAttribute(58, "class", "flex-1 min-w-0 flex flex-col min-h-0 bg-background");
        if (_showingConversation)
        {
            builder.OpenComponent<ConversationPane>(59);
            builder.AddComponentParameter(60, "Pane", HistoryPane());
            builder.CloseComponent();
        }
        else if (_showingDownloads && _selectedRun is { DownloadsFolder: not null } downloadsRun)
        {
            builder.OpenComponent<DownloadsPane>(61);
            builder.AddComponentParameter(62, "Run", downloadsRun);
            builder.AddComponentParameter(63, "OnOpen", EventCallback.Factory.Create<string>(this, OpenExternally));
            builder.CloseComponent();
        }
        else if (_selectedTest is { } test)
        {
            RenderReport(builder, test);
        }
        else
        {
            RenderNoTestSelected(builder);
        }

        builder.CloseElement();

        if (SourceAsideRun is { } sourceRun && Project.Current is { } sourceProject)
        {
            builder.OpenComponent<PageAside>(119);
            builder.AddComponentParameter(120, "Title", "Test file");
            builder.AddAttribute(121, "ChildContent", (RenderFragment)(aside =>
            {
                aside.OpenComponent<TestSourceAside>(122);
                aside.AddComponentParameter(123, "Tests", sourceRun.Tests);
                aside.AddComponentParameter(124, "Selected", _selectedTest);
                aside.AddComponentParameter(125, "ProjectRoot", sourceProject.FullPath);
                aside.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private void RenderReport(RenderTreeBuilder builder, TestSummary test)
    {
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "flex-1 min-h-0 flex flex-col bg-background");
        builder.OpenElement(66, "header");
        builder.AddAttribute(67, "class", "shrink-0 h-11 px-4 border-b flex items-center gap-2");
        builder.AddAttribute(68, "aria-label", "Report header");
        builder.OpenComponent<LucideIcon>(69);
        builder.AddComponentParameter(70, "Name", "file-text");
        builder.AddComponentParameter(71, "Size", 14);
        builder.AddComponentParameter(72, "Class", "shrink-0 text-muted-foreground");
        builder.CloseComponent();
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "text-sm font-medium truncate");
        builder.AddContent(76, test.Name);
        builder.CloseElement();
        if (CanExport(test))
        {
            builder.OpenComponent<ReportExportMenu>(77);
            builder.AddComponentParameter(78, "Exporting", _exports.Exporting);
            builder.AddComponentParameter(79, "OnExport", EventCallback.Factory.Create<ReportExportFormat>(this, ExportSelectedAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "flex-1 min-h-0 overflow-auto flex flex-col");
        // With no report path there is nothing to read, so the pane offers generation and, after a
        // failed generation, its recorded error.
        if (test.ReportPath is null)
        {
            builder.OpenComponent<NoReportPane>(83);
            builder.AddComponentParameter(84, "Test", test);
            builder.AddComponentParameter(85, "CanGenerate", CanGenerateReport(test));
            builder.AddComponentParameter(86, "Error", test.ReportState == ExecutionReportState.Failed ? ReportError(test) : null);
            builder.AddComponentParameter(87, "OnGenerate", EventCallback.Factory.Create<TestSummary>(this, GenerateReportAsync));
            builder.CloseComponent();
        }
        else if (test.Report is null)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "px-6 py-6 space-y-3");
            builder.AddAttribute(90, "role", "status");
            builder.AddAttribute(91, "aria-label", "Reading the report");
            AddSkeleton(builder, 92, "40%", "1.25rem");
            AddSkeleton(builder, 96, "90%", "0.875rem");
            AddSkeleton(builder, 100, "85%", "0.875rem");
            AddSkeleton(builder, 104, "60%", "0.875rem");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<BridaVan.TestCenter.Components.Editor.MarkdownViewer>(107);
            builder.AddComponentParameter(108, "Content", test.Report);
            // Relative links and images in the Markdown resolve against the report's own folder.
            builder.AddComponentParameter(109, "BaseDirectory", Path.GetDirectoryName(test.ReportPath));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each skeleton uses three sequence numbers: sequence, sequence + 1 and sequence + 2. Callers
    /// therefore step by 4, for example 92, 96, 100, 104.
    /// </summary>
    private static void AddSkeleton(RenderTreeBuilder builder, int sequence, string width, string height)
    {
        builder.OpenComponent<BbSkeleton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Width", width);
        builder.AddComponentParameter(sequence + 2, "Height", height);
        builder.CloseComponent();
    }

    private void RenderNoTestSelected(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "flex-1 min-h-0 overflow-auto px-6 pt-6");
        builder.OpenComponent<BbEmpty>(112);
        builder.AddComponentParameter(113, "Title", "No test selected");
        builder.AddComponentParameter(114, "Description", _selectedRun is null
            ? "Pick a run in the list, then a test, to read its report."
            : "Pick a test under the run in the list.");
        builder.AddAttribute(115, "Icon", (RenderFragment)(icon =>
        {
            icon.OpenComponent<LucideIcon>(116);
            icon.AddComponentParameter(117, "Name", "file-text");
            icon.AddComponentParameter(118, "Size", 24);
            icon.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderContextMenus(RenderTreeBuilder builder)
    {
        if (_menuRun is { } menuRun)
        {
            builder.OpenComponent<RunContextMenu>(126);
            builder.AddComponentParameter(127, "Run", menuRun);
            builder.AddComponentParameter(128, "X", _menuX);
            builder.AddComponentParameter(129, "Y", _menuY);
            builder.AddComponentParameter(130, "RerunAll", _menuRerunAll);
            builder.AddComponentParameter(131, "RerunFailed", _menuRerunFailed);
            builder.AddComponentParameter(132, "CanGenerateReports", menuRun.ConversationPath is not null);
            builder.AddComponentParameter(133, "OnGenerateReports", EventCallback.Factory.Create(this, () =>
            {
                // The generation is not awaited, so the menu closes at once. Its result arrives
                // later as a toast.
                _ = GenerateMissingReportsAsync(menuRun);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(134, "OnRerunAll", EventCallback.Factory.Create(this, () => FollowFromMenuAsync(_menuRerunAll)));
            builder.AddComponentParameter(135, "OnRerunFailed", EventCallback.Factory.Create(this, () => FollowFromMenuAsync(_menuRerunFailed)));
            builder.AddComponentParameter(136, "OnOpenFolder", EventCallback.Factory.Create(this, () =>
            {
                OpenExternally(menuRun.FullPath);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(137, "OnDelete", EventCallback.Factory.Create(this, () =>
            {
                _confirmDelete = menuRun;
                CloseRunMenu();
            }));
            builder.AddComponentParameter(138, "OnClose", EventCallback.Factory.Create(this, CloseRunMenu));
            builder.CloseComponent();
        }

        if (_menuTest is { } menuTest)
        {
            builder.OpenComponent<TestContextMenu>(139);
            builder.AddComponentParameter(140, "Test", menuTest);
            builder.AddComponentParameter(141, "X", _menuX);
            builder.AddComponentParameter(142, "Y", _menuY);
            builder.AddComponentParameter(143, "Rerun", _menuRerunTest);
            builder.AddComponentParameter(144, "CanGenerateReport", CanGenerateReport(menuTest));
            builder.AddComponentParameter(145, "OnGenerateReport", EventCallback.Factory.Create(this, () =>
            {
                // The report is queued without being awaited. The menu closes right away and the
                // state change arrives through ExecutionReports.Changed.
                _ = GenerateReportAsync(menuTest);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(146, "OnExportPdf", EventCallback.Factory.Create(this, () =>
            {
                // Exports run without being awaited. ReportExportRunner reports through toasts and
                // its Exporting flag.
                _ = ExportTestAsync(menuTest, ReportExportFormat.Pdf);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(147, "OnExportJson", EventCallback.Factory.Create(this, () =>
            {
                _ = ExportTestAsync(menuTest, ReportExportFormat.Json);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(148, "OnExportJUnit", EventCallback.Factory.Create(this, () =>
            {
                _ = ExportTestAsync(menuTest, ReportExportFormat.JUnit);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(149, "OnOpenFolder", EventCallback.Factory.Create(this, () =>
            {
                OpenExternally(menuTest.Folder);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(150, "OnRerun", EventCallback.Factory.Create(this, () => FollowFromMenuAsync(_menuRerunTest)));
            builder.AddComponentParameter(151, "OnOpenInEditor", EventCallback.Factory.Create(this, () =>
            {
                OpenTestInEditor(menuTest);
                CloseRunMenu();
            }));
            builder.AddComponentParameter(152, "OnClose", EventCallback.Factory.Create(this, CloseRunMenu));
            builder.CloseComponent();
        }
    }

    private void RenderDialogs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DeleteRunDialog>(153);
        builder.AddComponentParameter(154, "Run", _confirmDelete);
        builder.AddComponentParameter(155, "OnConfirm", EventCallback.Factory.Create(this, DeleteConfirmedAsync));
        builder.AddComponentParameter(156, "OnDismiss", EventCallback.Factory.Create(this, () => _confirmDelete = null));
        builder.CloseComponent();

        builder.OpenComponent<CancelRunDialog>(158);
        builder.AddComponentParameter(159, "Run", _confirmCancel);
        builder.AddComponentParameter(160, "OnConfirm", EventCallback.Factory.Create(this, CancelConfirmed));
        builder.AddComponentParameter(161, "OnDismiss", EventCallback.Factory.Create(this, () => _confirmCancel = null));
        builder.CloseComponent();

        builder.OpenComponent<QueueRunDialog>(163);
        builder.AddComponentParameter(164, "Requests", _starts.Pending);
        builder.AddComponentParameter(165, "OnQueueAll", EventCallback.Factory.Create(this, _starts.QueueAll));
        builder.AddComponentParameter(166, "OnDiscardAll", EventCallback.Factory.Create(this, _starts.DiscardAll));
        builder.CloseComponent();

        builder.OpenComponent<DevicePickerDialog>(168);
        builder.AddComponentParameter(169, "Subject", _starts.RerunPick?.Subject);
        builder.AddComponentParameter(170, "Reason", _starts.RerunPick?.Reason);
        builder.AddComponentParameter(171, "Profiles", Profiles.Profiles);
        builder.AddComponentParameter(172, "OnPick", EventCallback.Factory.Create<Profile>(this, _starts.StartRerunOnAsync));
        builder.AddComponentParameter(173, "OnCancel", EventCallback.Factory.Create(this, _starts.CancelRerunPick));
        builder.CloseComponent();

        builder.OpenComponent<ReconnectPromptDialog>(175);
        builder.AddComponentParameter(176, "Affected", _starts.ReconnectAffected);
        builder.AddComponentParameter(177, "OnCancel", EventCallback.Factory.Create(this, _starts.CancelReconnect));
        builder.AddComponentParameter(178, "OnDeactivateAndRun", EventCallback.Factory.Create(this, _starts.DeactivateAndRunAsync));
        builder.AddComponentParameter(179, "OnReconnect", EventCallback.Factory.Create(this, _starts.GoReconnect));
        builder.CloseComponent();
    }

    /// <summary>The runs list for the shell's sidebar, built once and re-rendered with the page.</summary>
    private RenderFragment SidebarPane => _sidebarPane ??= (RenderFragment)RenderSidebar;

    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RunsSidebar>(180);
        builder.AddComponentParameter(181, "Runs", _runs);
        builder.AddComponentParameter(182, "Search", _search);
        builder.AddComponentParameter(183, "OnSearchChanged", EventCallback.Factory.Create<RunSearch>(this, SearchChanged));
        builder.AddComponentParameter(184, "SelectedRun", _selectedRun);
        builder.AddComponentParameter(185, "ExpandedRuns", _expandedRuns);
        builder.AddComponentParameter(186, "SelectedTest", _selectedTest);
        builder.AddComponentParameter(187, "ActiveRun", _live.Active);
        builder.AddComponentParameter(188, "ExpandedLiveRun", _live.Expanded);
        builder.AddComponentParameter(189, "LiveTests", _live.Tests);
        builder.AddComponentParameter(190, "LiveDownloads", _live.Downloads);
        builder.AddComponentParameter(191, "ShowingConversation", _showingConversation);
        builder.AddComponentParameter(192, "ShowingSummary", _showingSummary);
        builder.AddComponentParameter(193, "ShowingDownloads", _showingDownloads);
        builder.AddComponentParameter(194, "OnRefresh", EventCallback.Factory.Create(this, ReloadAndRender));
        builder.AddComponentParameter(195, "OnSelectBackground", EventCallback.Factory.Create<HostedRun>(this, SelectBackgroundRunAsync));
        builder.AddComponentParameter(196, "OnSelectActive", EventCallback.Factory.Create<Services.Runs.Run>(this, SelectActiveAsync));
        builder.AddComponentParameter(197, "OnCancelRun", EventCallback.Factory.Create<Services.Runs.Run>(this, AskToCancel));
        builder.AddComponentParameter(198, "OnToggleRun", EventCallback.Factory.Create<RunSummary>(this, ToggleRun));
        builder.AddComponentParameter(199, "OnCollapseAll", EventCallback.Factory.Create(this, CollapseAll));
        builder.AddComponentParameter(200, "OnRunContextMenu", EventCallback.Factory.Create<(MouseEventArgs, RunSummary)>(this, args => OpenRunMenu(args.Item1, args.Item2)));
        builder.AddComponentParameter(201, "OnSelectConversation", EventCallback.Factory.Create<RunSummary>(this, SelectHistoryConversationAsync));
        builder.AddComponentParameter(202, "OnSelectSummary", EventCallback.Factory.Create<RunSummary>(this, SelectSummaryAsync));
        builder.AddComponentParameter(203, "OnSelectDownloads", EventCallback.Factory.Create<RunSummary>(this, GoToDownloads));
        builder.AddComponentParameter(204, "OnOpenHtmlReport", EventCallback.Factory.Create<string>(this, OpenExternally));
        builder.AddComponentParameter(205, "OnSelectTest", EventCallback.Factory.Create<TestSummary>(this, SelectTestAsync));
        builder.AddComponentParameter(206, "OnSelectLiveTest", EventCallback.Factory.Create<TestSummary>(this, SelectLiveTestAsync));
        builder.AddComponentParameter(207, "OnSelectLiveDownloads", EventCallback.Factory.Create<Services.Runs.Run>(this, SelectLiveDownloads));
        builder.AddComponentParameter(208, "OnTestContextMenu", EventCallback.Factory.Create<(MouseEventArgs, TestSummary)>(this, args => OpenTestMenu(args.Item1, args.Item2)));
        builder.AddComponentParameter(209, "OnOpenTestInEditor", EventCallback.Factory.Create<TestSummary>(this, OpenTestInEditor));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _history = new RunHistoryReader(Project, ExecutionReports);
        _live = new LiveRunState(Project);
        _follower = new RunServiceFollower(RunService);
        _starts = new RunStartFlow(Project, RunsSvc, PlanStarter, Integrations, ToastService, Nav, Profiles)
        {
            Show = run => SelectActiveAsync(run),
            Render = () => InvokeAsync(StateHasChanged),
        };
        _exports = new ReportExportRunner(
            Exporter,
            ToastService,
            path => OpenExternally(path),
            StateHasChanged);
        _panes = new ConversationPaneBuilder(Drivers, DeviceStates);

        // The source aside remembers its state under this page's "runs" key.
        _sourceAside = new PageAsideState(Services.GetService(typeof(PageAsideMemory)) as PageAsideMemory, "runs");
        _search = SearchState.For(Project.Current?.FullPath);
        Project.Changed += OnProjectContentChanged;
        ((IProjectScope)Project).Changed += OnProjectSwitched;
        RunsSvc.RunStarted += OnRunsChanged;
        RunsSvc.RunChanged += OnRunsChanged;
        RunsSvc.RunCompleted += OnRunCompleted;
        ExecutionReports.Changed += OnExecutionReportChanged;
        Drivers.Changed += OnDeviceChanged;
        // The provisioning service is optional. Without a registration, no handler is attached.
        Provisioning?.Changed += OnDeviceChanged;
        RunService.Changed += OnRunServiceChanged;
        Reload();
    }

    protected override void OnParametersSet()
    {
        StartFromQueryAsync();

        // A run named in the query opens once; the report view then shows its first report.
        string marker = $"{RunParam}|{ViewParam}";
        // The marker pairs the run and the view. The same pair opens only once, even across
        // re-renders, while a new view for the same run opens again. The run must already be in
        // the loaded list, or nothing opens.
        if (RunParam is { Length: > 0 } runParam && marker != _handledSelection
            && _runs.FirstOrDefault(r => r.Folder == RunParam) is { } open)
        {
            _handledSelection = marker;
            // The downloads view is shown only when the run has downloaded files. Otherwise the
            // run opens as a plain selection.
            if (string.Equals(ViewParam, DownloadsView, StringComparison.Ordinal) && open.DownloadedFiles.Count > 0)
            {
                SelectDownloads(open);
            }
            else
            {
                SelectRun(open);
            }

            // The report view runs after the selection above, because ShowFirstReportAsync reads
            // the selection that SelectRun sets.
            if (string.Equals(ViewParam, ReportView, StringComparison.Ordinal))
            {
                ShowFirstReportAsync(open);
            }
        }
    }

    private async Task StartFromQueryAsync()
    {
        if (!RunStartFlow.IsQueryStart(Plan, Profile, Target))
        {
            return;
        }

        var (plan, profile, target) = (Plan, Profile, Target);

        // Clear first: a failed start doesn't retry on the next render.
        Plan = Profile = Target = null;
        await _starts.StartFromQueryReportingAsync(plan, profile, target);
    }

    private void OnRunServiceChanged()
    {
        InvokeAsync(FollowRunServiceAsync);
    }

    /// <summary>
    /// Picks up the run service's activity: the history list is reloaded, and the open followed
    /// conversation is kept fresh while the service still holds the run.
    /// </summary>
    private async Task FollowRunServiceAsync()
    {
        var background = RunService.ActiveRunsOfOpenProject(RunsSvc);
        bool showingFollowedConversation = _showingConversation && _selectedRun is { } open
            && _follower.Follows(open.FullPath);
        // The follower decides whether this activity calls for a reload. When it returns false,
        // nothing is reloaded or rendered.
        if (!_follower.NoteActivity(background.Count, showingFollowedConversation))
        {
            return;
        }

        ReloadKeepingSelection();
        if (showingFollowedConversation && _selectedRun is { } followed)
        {
            // One last read happens before following stops, so the conversation ends with the
            // run's final messages.
            await ReadFollowedConversationAsync(followed);
            if (!RunService.IsActive(followed.FullPath))
            {
                _follower.Stop();
            }
        }

        StateHasChanged();
    }

    private async Task ReadFollowedConversationAsync(RunSummary followed)
    {
        if (await _follower.ReadAsync(followed) is { } convo)
        {
            _historyConvo = convo;
        }
    }

    private async Task SelectBackgroundRunAsync(HostedRun hosted)
    {
        Reload();
        // Hosted runs report their workspace path with a casing that may differ from the scanned
        // folder, so the match ignores case.
        var summary = _runs.FirstOrDefault(r => string.Equals(r.FullPath, hosted.AgentWorkspace, StringComparison.OrdinalIgnoreCase));
        if (summary is null)
        {
            ToastService.Info("The run has not started yet. Its conversation shows once it runs.", RunServiceFollower.DisplayName(hosted));
            return;
        }

        SelectRun(summary);
        _selectedTest = null;
        _showingDownloads = false;
        _showingConversation = true;
        // Following begins after the selection is set, so FollowRunServiceAsync sees the
        // conversation as the followed one.
        _follower.Begin(summary.FullPath, hosted);
        await ReadFollowedConversationAsync(summary);
    }

    // - scheduled runs -------------------------------------------------

    private void OnRunsChanged(Services.Runs.Run run)
    {
        InvokeAsync(() =>
        {
            _live.RefreshProgress(run);
            StateHasChanged();
        });
    }

    private void OnRunCompleted(Services.Runs.Run run)
    {
        InvokeAsync(() => RunCompletedAsync(run));
    }

    private async Task RunCompletedAsync(Services.Runs.Run run)
    {
        _live.Complete(run);
        // This records whether the finished run was the one on screen. Only then does the view
        // move to its history.
        var wasActive = _live.Active?.RunId == run.RunId;
        ReloadKeepingSelection();

        // The viewed run finished: show its real history instead of the frozen live log.
        if (wasActive)
        {
            await ShowFinishedRunAsync(run);
        }

        StateHasChanged();
    }

    private async Task ShowFinishedRunAsync(Services.Runs.Run run)
    {
        // A run that never created a folder has no history to show, and the live view stays as it
        // is.
        if (!RunHistoryReader.HasRunFolder(run))
        {
            return;
        }

        RunSummary summary;
        try
        {
            // The run is looked up in the freshly reloaded list first, and read from disk only
            // when it isn't listed.
            summary = _runs.FirstOrDefault(r => RunHistoryReader.SameFolder(r.FullPath, run.AgentWorkspace))
                      ?? _history.ReadRun(run.AgentWorkspace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastService.Error(ex.Message, "Couldn't open the finished run");
            return;
        }

        SelectRun(summary);
        await SelectHistoryConversationAsync(summary);
    }

    private Task SelectActiveAsync(Services.Runs.Run run)
    {
        // Selecting an ended run that has a folder shows its history instead of the frozen live
        // log.
        if (run.IsEnded && RunHistoryReader.HasRunFolder(run))
        {
            ReloadKeepingSelection();
            return ShowFinishedRunAsync(run);
        }

        // The live view and a history selection exclude each other, so all history state is
        // cleared here.
        _selectedRun = null;
        _selectedTest = null;
        _summaryEntry = null;
        _showingConversation = false;
        _showingDownloads = false;
        _live.Show(run, OnActiveChanged);
        return Task.CompletedTask;
    }

    private void OnActiveChanged()
    {
        InvokeAsync(() =>
        {
            _live.RefreshConvo();
            _live.RefreshOverview();
            StateHasChanged();
        });
    }

    /// <summary>The pane for the live conversation.</summary>
    private ConversationPaneModel LivePane(Services.Runs.Run act)
    {
        return _panes.Live(
            act,
            _live.Convo,
            _live.Progress.GetValueOrDefault(act.RunId),
            EventCallback.Factory.Create(this, () => AskToCancel(act)));
    }

    private ConversationPaneModel HistoryPane()
    {
        return ConversationPaneBuilder.History(_selectedRun, _historyConvo);
    }

    // - lifecycle and live refresh -------------------------------------

    private MaterializationService? _provisioning;
    /// <summary>
    /// This is resolved on first use and cached. It stays null when no MaterializationService is
    /// registered.
    /// </summary>
    private MaterializationService? Provisioning => _provisioning ??=
        Services.GetService(typeof(MaterializationService)) as MaterializationService;

    /// <summary>
    /// A driver came up or went down: the conversation of an in-progress live run re-renders.
    /// </summary>
    private void OnDeviceChanged()
    {
        InvokeAsync(() =>
        {
            Services.Runs.Run? active = _live.Active;
            // Driver changes matter only to a run still in progress. Otherwise no render is
            // needed.
            if (active is { Status: RunStatus.Running })
            {
                StateHasChanged();
            }
        });
    }

    private void OnProjectContentChanged()
    {
        InvokeAsync(() =>
        {
            ReloadKeepingSelection();
            StateHasChanged();
        });
    }

    private void OnProjectSwitched()
    {
        InvokeAsync(ProjectSwitched);
    }

    private void ProjectSwitched()
    {
        // Show the new project's last search immediately.
        _search = SearchState.For(Project.Current?.FullPath);
        // A project switch discards live state and expanded runs, because they belong to the
        // previous project's folders.
        _live.Reset();
        _expandedRuns.Clear();
        Reload();
        StateHasChanged();
    }

    private void ReloadAndRender()
    {
        ReloadKeepingSelection();
        StateHasChanged();
    }

    private void Reload()
    {
        _selectedRun = null;
        _selectedTest = null;
        _showingConversation = false;
        _showingDownloads = false;
        _historyConvo = [];

        // The expanded set is passed in so the reader can use the runs the user has open.
        _runs = _history.ReadAll(RunsSvc.GetRuns(), _expandedRuns);
        // Durations come only from runs that recorded stats, and runs without stats are skipped.
        _live.DurationHistory = TestDurationHistory.From(_runs.Select(r => r.Stats).OfType<RunStats>());

        // Progress is rebuilt from scratch from the queue's current runs, so entries for runs no
        // longer listed are dropped.
        _live.Progress.Clear();
        foreach (var run in RunsSvc.GetRuns())
        {
            _live.RefreshProgress(run);
        }
    }

    private void ReloadKeepingSelection()
    {
        // Reload clears every selection field, so each one is captured here first and restored
        // after the rescan.
        var selectedRun = _selectedRun;
        var selectedTest = _selectedTest;
        var selectedTestFolder = _selectedTest?.Folder;
        var showingConversation = _showingConversation;
        var showingDownloads = _showingDownloads;
        var historyConvo = _historyConvo;
        // Without a run object, the run folder is taken as the parent of the open test's folder.
        // For example, ".../runs/r1/login" gives ".../runs/r1".
        var selectedRunFolder = selectedRun?.FullPath ?? (selectedTestFolder is { } testFolder ? Path.GetDirectoryName(testFolder) : null);
        Reload();
        if (selectedRunFolder is null)
        {
            return;
        }

        // A live test takes precedence. When LiveRunState can reopen it, the history lookup below
        // is skipped.
        if (_live.OpenTest(_runs, selectedRun, selectedTest, selectedRunFolder) is { } openedTest)
        {
            _selectedTest = openedTest;
            _showingConversation = showingConversation;
            _showingDownloads = showingDownloads;
            _historyConvo = historyConvo;
            return;
        }

        // A run missing from the fresh list keeps its old summary as long as its folder still
        // exists on disk. A deleted folder drops the selection.
        _selectedRun = _runs.FirstOrDefault(r => r.FullPath == selectedRunFolder) ?? (Directory.Exists(selectedRunFolder) ? selectedRun : null);
        if (_selectedRun is null)
        {
            return;
        }

        // The run object may be a fresh one from the rescan, so test statuses are resolved again
        // before the test is matched by folder.
        RunHistoryReader.ResolveTestStatuses(_selectedRun);
        _selectedTest = _selectedRun.Tests.FirstOrDefault(t => t.Folder == selectedTestFolder);
        // A rescan yields TestSummary objects without report text. KeepOpenReport carries the text
        // over, or reads it again.
        KeepOpenReport(selectedTest);
        _showingConversation = showingConversation;
        _showingDownloads = showingDownloads;
        _historyConvo = historyConvo;
    }

    /// <summary>
    /// A rescan hands back a fresh <see cref="TestSummary"/> without its report text: the open
    /// report's text carries over, or is read again.
    /// </summary>
    private void KeepOpenReport(TestSummary? previous)
    {
        // This acts only when the open test has a report path but no text. A test with no report
        // file, or one whose text is already loaded, is left alone.
        if (_selectedTest is not { Report: null, ReportPath: { } path } now)
        {
            return;
        }

        // The text carries over only when the earlier instance was showing the same report path. A
        // changed path means the file is read afresh.
        if (previous is { Report: { } text } && previous.ReportPath == path)
        {
            now.Report = text;
            return;
        }

        // The re-read is posted through InvokeAsync instead of awaited, so that
        // ReloadKeepingSelection stays synchronous for its callers.
        InvokeAsync(async () =>
        {
            await SelectTestAsync(now);
            StateHasChanged();
        });
    }

    private void ToggleRun(RunSummary run)
    {
        // A click on an expanded run collapses it. A click on a collapsed run selects it, and
        // SelectRun also expands it.
        if (_expandedRuns.Remove(run.FullPath))
        {
            return;
        }

        SelectRun(run);
    }

    private void CollapseAll()
    {
        _expandedRuns.Clear();
    }

    // Pick from history: show the run's conversation when it saved one, else its summary report,
    // else the first test's report.
    private async Task PickHistoryRunAsync(RunSummary run)
    {
        SelectRun(run);
        if (run.ConversationPath != null)
        {
            await SelectHistoryConversationAsync(run);
        }
        else if (run.SummaryReportPath != null)
        {
            await SelectSummaryAsync(run);
        }
        else if (run.Tests.FirstOrDefault() is { } first)
        {
            await SelectTestAsync(first);
        }
    }

    private void SelectRun(RunSummary run)
    {
        _expandedRuns.Add(run.FullPath);
        _selectedRun = run;
        _selectedTest = null;
        _summaryEntry = null;
        _showingConversation = false;
        _showingDownloads = false;
        // The converse: selecting history leaves the live view.
        _live.Active = null;
        RunHistoryReader.ResolveTestStatuses(run);
    }

    private void GoToDownloads(RunSummary run)
    {
        // The folder name is escaped because it becomes a query value, and OnParametersSet opens
        // it from there.
        Nav.NavigateTo($"/runs?run={Uri.EscapeDataString(run.Folder)}&view={DownloadsView}");
    }

    private void SelectDownloads(RunSummary run)
    {
        _expandedRuns.Add(run.FullPath);
        _selectedRun = run;
        _selectedTest = null;
        _summaryEntry = null;
        _showingConversation = false;
        _showingDownloads = true;
        _live.Active = null;
    }

    private async Task SelectLiveTestAsync(TestSummary test)
    {
        // A live test opens as a plain report with no run selected, so run-based actions such as
        // export and generation stay off for it.
        _live.Active = null;
        _selectedRun = null;
        _summaryEntry = null;
        await SelectTestAsync(test);
    }

    private void SelectLiveDownloads(Services.Runs.Run run)
    {
        // The folder must exist before ReadRun is called. A run without downloaded files opens
        // nothing.
        if (!Directory.Exists(run.AgentWorkspace) || _history.ReadRun(run.AgentWorkspace) is not { DownloadedFiles.Count: > 0 } summary)
        {
            return;
        }

        SelectDownloads(summary);
    }

    // - report viewer -------------------------------------------------

    // The aggregate summary report: a throwaway entry lets the viewer and export treat it like a
    // test report.
    private async Task SelectSummaryAsync(RunSummary run)
    {
        if (run.SummaryReportPath == null)
        {
            return;
        }

        // The entry is created once per run selection, because SelectRun and SelectDownloads reset
        // it to null. Reusing it keeps the loaded text and the reference identity that
        // _showingSummary checks.
        _summaryEntry ??= new TestSummary { Name = "summary_report", Folder = run.FullPath, ReportPath = run.SummaryReportPath };
        await SelectTestAsync(_summaryEntry);
    }

    /// <summary>
    /// Opens the run's first test report, preferring tests over lifecycle steps; without any test
    /// report, the summary report.
    /// </summary>
    private async Task ShowFirstReportAsync(RunSummary run)
    {
        try
        {
            var withReport = run.Tests.Where(t => t.ReportPath is not null).ToList();
            // Tests are preferred over lifecycle steps. If only lifecycle steps have reports, the
            // first of those is used. With no report at all, the summary report is shown.
            var first = withReport.FirstOrDefault(t => !TestTally.IsLifecycleName(t.Name)) ?? withReport.FirstOrDefault();
            if (first is not null)
            {
                await SelectTestAsync(first);
            }
            else
            {
                await SelectSummaryAsync(run);
            }

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't open the report");
        }
    }

    private async Task SelectTestAsync(TestSummary test)
    {
        _showingConversation = false;
        _showingDownloads = false;
        _selectedTest = test;
        if (test.Report == null && test.ReportPath != null)
        {
            // This is taken before the await because _summaryEntry can be replaced while the file
            // is read. It only holds when this very instance is the synthesized summary entry.
            var isSummary = ReferenceEquals(test, _summaryEntry);
            try
            {
                test.Report = await System.IO.File.ReadAllTextAsync(test.ReportPath);
                if (isSummary && _selectedRun?.TotalCost is { } cost)
                {
                    // Only the summary report gets the run's cost appended. The note becomes part
                    // of test.Report, so it is shown and kept along with the file's text.
                    test.Report += RunCostNote(cost);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ToastService.Error(ex.Message, $"Couldn't read {Path.GetFileName(test.ReportPath)}");
                // On a read failure the error is stored as the report text. Report is then
                // non-null, so the skeleton stops and the read isn't retried on the next render.
                test.Report = $"_Couldn't read report: {ex.Message}_";
            }

            // While the file was being read, a rescan can swap _selectedTest for a fresh
            // TestSummary of the same report. The text just read is copied onto that instance too,
            // so the viewer doesn't stay on the loading skeleton.
            if (_selectedTest is { Report: null } current && !ReferenceEquals(current, test) && current.ReportPath == test.ReportPath)
            {
                current.Report = test.Report;
            }
        }
    }

    /// <summary>The run's cost as a note under its summary report.</summary>
    private static string RunCostNote(decimal cost)
    {
        // This appends a rule and a bold cost line under the summary's Markdown, formatted by
        // CostFormat.Usd.
        return $"\n\n---\n\n**Cost of this run:** {CostFormat.Usd(cost)} — test execution and execution reports\n";
    }

    private bool CanGenerateReport(TestSummary test)
    {
        // Generation is judged against the folder of the run that owns the test, so nothing can be
        // generated without one.
        return OwningRun(test) is { } run && ExecutionReportService.CanGenerate(run.FullPath, test.Name);
    }

    /// <summary>The loaded run holding the test, else the selected run.</summary>
    private RunSummary? OwningRun(TestSummary test)
    {
        return _runs.FirstOrDefault(r => r.Tests.Contains(test)) ?? _selectedRun;
    }

    /// <summary>A failed generation's reason, if one is recorded.</summary>
    private string? ReportError(TestSummary test)
    {
        return _selectedRun is { } run
            ? ExecutionReportSidecar.TryRead(run.FullPath, test.Name)?.Error
            : null;
    }

    private async Task GenerateReportAsync(TestSummary test)
    {
        if (OwningRun(test) is not { } run || Project.Current is not { } project)
        {
            return;
        }

        // The service refuses when the run kept no conversation or recorded no result for the
        // test.
        if (!await ExecutionReports.QueueAsync(project.FullPath, run.FullPath, test.Name))
        {
            ToastService.Error("This run kept no conversation or recorded no result for the test.", "Couldn't generate the report");
            return;
        }

        // Show the queued state right away.
        test.ReportState = ExecutionReports.StateOf(run.FullPath, test.Name);
        StateHasChanged();
    }

    /// <summary>
    /// The run menu's action: queues the execution reports the run's tests lack.
    /// </summary>
    private async Task GenerateMissingReportsAsync(RunSummary run)
    {
        if (Project.Current is not { } project)
        {
            return;
        }

        var queued = await ExecutionReports.GenerateMissingAsync(project.FullPath, run.FullPath);
        // A count of zero means every test already had a report or was already queued, so this
        // shows an info toast instead of a success.
        if (queued == 0)
        {
            ToastService.Info("Every test of this run already has an execution report.", "Nothing to generate");
        }
        else
        {
            // This builds the plural from the count: 1 gives "1 execution report queued.", 3 gives
            // "3 execution reports queued.".
            ToastService.Success($"{queued} execution report{(queued == 1 ? "" : "s")} queued.", "Generating reports");
        }
    }

    private void OnExecutionReportChanged(string runDir, string testName)
    {
        InvokeAsync(async () =>
        {
            var state = ExecutionReports.StateOf(runDir, testName);
            // Queued and Generating change only the badge of one test, so the state is patched in
            // place without a rescan.
            if (state is ExecutionReportState.Queued or ExecutionReportState.Writing)
            {
                SetReportState(runDir, testName, state);
                StateHasChanged();
                return;
            }

            // Folder names (parent verdicts) and report paths may have changed: rescan, then
            // re-present the open report from the fresh tree.
            ReloadKeepingSelection();
            if (_selectedTest is { } test && test.Name == testName
                && _selectedRun is { } run && RunHistoryReader.SameFolder(run.FullPath, runDir))
            {
                await SelectTestAsync(test);
            }

            StateHasChanged();
        });
    }

    private void SetReportState(string runDir, string testName, ExecutionReportState? state)
    {
        var test = _runs.FirstOrDefault(r => RunHistoryReader.SameFolder(r.FullPath, runDir))
            ?.Tests.FirstOrDefault(t => t.Name == testName);
        if (test is not null)
        {
            test.ReportState = state;
        }
    }

    // - export --------------------------------------------------------

    /// <summary>
    /// Only a report of an opened run can be exported: its summary, or a test with a verdict or a report.
    /// </summary>
    private bool CanExport(TestSummary test)
    {
        // Exporting needs an opened run. The summary can always be exported, and a test only when
        // it has a verdict or a report.
        return _selectedRun is not null && (_showingSummary || test.Status is not null || test.ReportPath is not null);
    }

    private async Task ExportSelectedAsync(ReportExportFormat format)
    {
        if (_selectedRun is not { } run || _selectedTest is not { } test)
        {
            return;
        }

        // The summary exports as the whole run's summary, and anything else as the selected test.
        await (_showingSummary ? _exports.ExportSummaryAsync(run, format) : _exports.ExportTestAsync(run, test, format));
    }

    /// <summary>
    /// One test's export from its context menu.
    /// </summary>
    private async Task ExportTestAsync(TestSummary test, ReportExportFormat format)
    {
        if (OwningRun(test) is not { } run)
        {
            return;
        }

        await _exports.ExportTestAsync(run, test, format);
    }

    private void OpenExternally(string path)
    {
        try
        {
            ShellLauncher.OpenWithDefaultApp(path);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't open folder");
        }
    }

    // - context menus -------------------------------------------------

    private void OpenRunMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, RunSummary run)
    {
        // Statuses are resolved before the routes are built, because the rerun-failed route
        // depends on which tests failed or broke.
        RunHistoryReader.ResolveTestStatuses(run);
        _menuRerunAll = RerunRoute.ForRun(run, Profiles.FindById);
        _menuRerunFailed = RerunRoute.ForFailed(run, Profiles.FindById);
        _menuRun = run;
        // Only one context menu is open at a time, so opening the run menu closes the test menu.
        _menuTest = null;
        (_menuX, _menuY) = (e.ClientX, e.ClientY);
    }

    private void OpenTestMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, TestSummary test)
    {
        // The test menu needs the run that owns the test in order to build its rerun route. A test
        // that isn't in any loaded history run, such as a live test, gets no menu.
        if (_runs.FirstOrDefault(r => r.Tests.Contains(test)) is not { } run)
        {
            return;
        }

        _menuRerunTest = RerunRoute.ForTest(run, test, Profiles.FindById);
        _menuTest = test;
        // Opening the test menu likewise closes the run menu.
        _menuRun = null;
        (_menuX, _menuY) = (e.ClientX, e.ClientY);
    }

    private void CloseRunMenu()
    {
        _menuRun = null;
        _menuTest = null;
    }

    private Task FollowFromMenuAsync(RerunRoute route)
    {
        CloseRunMenu();
        return _starts.FollowAsync(route);
    }

    /// <summary>
    /// Opens the test's source file in the test center.
    /// </summary>
    private void OpenTestInEditor(TestSummary test)
    {
        if (test.SourcePath is not { } path)
        {
            return;
        }

        // The path is escaped for the same reason, since it travels as a query value to the test
        // center.
        Nav.NavigateTo($"/tests?open={Uri.EscapeDataString(path)}");
    }

    // - run cancellation ----------------------------------------------

    private void AskToCancel(Services.Runs.Run run)
    {
        _confirmCancel = run;
    }

    private void CancelConfirmed()
    {
        // A confirm with no pending run does nothing. The dialog is cleared either way.
        if (_confirmCancel is { } run)
        {
            RunsSvc.Cancel(run.RunId);
        }

        _confirmCancel = null;
    }

    // - run deletion --------------------------------------------------

    private async Task DeleteConfirmedAsync()
    {
        if (_confirmDelete is not { } run || Project.Current is not { } project)
        {
            return;
        }

        // The dialog is cleared before the await, so it closes at once and a second confirm finds
        // nothing to delete.
        _confirmDelete = null;
        try
        {
            var root = ProjectRoot.Of(project.FullPath);
            // Deletion goes through ProjectRuns with the project root and only the folder name,
            // and runs off the UI thread.
            await Task.Run(() => ProjectRuns.DeleteRunFolder(root, Path.GetFileName(run.FullPath)));
            ToastService.Success($"Deleted run {run.DisplayName}.");
            _expandedRuns.Remove(run.FullPath);
        }
        catch (ProjectOperationException ex)
        {
            ToastService.Error(ex.Message, "Couldn't delete run");
        }

        // The list is reloaded whether or not the delete succeeded. Reload also clears the
        // selection, which may have been the deleted run.
        Reload();
        StateHasChanged();
    }

    private void SearchChanged(RunSearch search)
    {
        // The shell's memory: it survives leaving the page, and every project remembers its own.
        _search = search;
        SearchState.Set(Project.Current?.FullPath, search);
    }

    // - selection ------------------------------------------------------

    private bool _showingConversation;
    private bool _showingDownloads;

    /// <summary>True while the open test shows the synthesized whole-run summary report.</summary>
    private bool _showingSummary => _summaryEntry != null && ReferenceEquals(_selectedTest, _summaryEntry);

    /// <summary>
    /// The conversation saved with an ended run's history entry.
    /// </summary>
    private async Task SelectHistoryConversationAsync(RunSummary run)
    {
        _selectedTest = null;
        _showingDownloads = false;
        _showingConversation = true;
        if (run.ConversationPath is not { } path)
        {
            // A run that saved no conversation shows an empty pane instead of keeping the previous
            // run's messages.
            _historyConvo = [];
            return;
        }

        try
        {
            // A JSON null body reads as an empty conversation.
            var messages = JsonSerializer.Deserialize<List<Engine.ChatMessage>>(await System.IO.File.ReadAllTextAsync(path)) ?? [];
            // Each file a message refers to takes its verdict from this run's folder.
            _historyConvo = ReporterMapper.ToConvoLog(messages, file => RunHistoryReader.ResolveTestVerdict(run, run.FullPath, file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ToastService.Error(ex.Message, "Couldn't read conversation log");
            _historyConvo = [];
        }
    }

    public void Dispose()
    {
        Project.Changed -= OnProjectContentChanged;
        ((IProjectScope)Project).Changed -= OnProjectSwitched;
        RunsSvc.RunStarted -= OnRunsChanged;
        RunsSvc.RunChanged -= OnRunsChanged;
        RunsSvc.RunCompleted -= OnRunCompleted;
        // The live state holds its own subscription, which it releases here. The other handlers
        // attached in OnInitialized are detached one by one below.
        _live.Unsubscribe();
        ExecutionReports.Changed -= OnExecutionReportChanged;
        Drivers.Changed -= OnDeviceChanged;
        Provisioning?.Changed -= OnDeviceChanged;
        RunService.Changed -= OnRunServiceChanged;
    }
}
