using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Models;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The run browser: the queued and running runs, the run history with each expanded
/// run's reports and tests, and a search and filter over the history.
/// </summary>
public class RunsSidebar : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<RunSummary> Runs { get; set; } = [];
    [Parameter] public RunSummary? SelectedRun { get; set; }
    [Parameter] public TestSummary? SelectedTest { get; set; }
    [Parameter] public IReadOnlySet<string> ExpandedRuns { get; set; } = new HashSet<string>();
    /// <summary>The run shown in the main pane, highlighted in the queued and running lists.</summary>
    [Parameter] public Services.Runs.Run? ActiveRun { get; set; }
    /// <summary>The running run whose tests are listed live, if any.</summary>
    [Parameter] public Services.Runs.Run? ExpandedLiveRun { get; set; }
    [Parameter] public IReadOnlyList<LiveTestRow> LiveTests { get; set; } = [];
    [Parameter] public IReadOnlyList<string> LiveDownloads { get; set; } = [];
    [Parameter] public bool ShowingConversation { get; set; }
    [Parameter] public bool ShowingSummary { get; set; }
    [Parameter] public bool ShowingDownloads { get; set; }

    [Parameter] public EventCallback OnRefresh { get; set; }
    [Parameter] public EventCallback<Host.HostedRun> OnSelectBackground { get; set; }
    [Parameter] public EventCallback<Services.Runs.Run> OnSelectActive { get; set; }
    [Parameter] public EventCallback<Services.Runs.Run> OnCancelRun { get; set; }
    [Parameter] public EventCallback<RunSummary> OnToggleRun { get; set; }
    [Parameter] public EventCallback OnCollapseAll { get; set; }
    [Parameter] public EventCallback<(MouseEventArgs, RunSummary)> OnRunContextMenu { get; set; }
    [Parameter] public EventCallback<RunSummary> OnSelectConversation { get; set; }
    [Parameter] public EventCallback<RunSummary> OnSelectSummary { get; set; }
    [Parameter] public EventCallback<RunSummary> OnSelectDownloads { get; set; }
    [Parameter] public EventCallback<string> OnOpenHtmlReport { get; set; }
    [Parameter] public EventCallback<TestSummary> OnSelectTest { get; set; }
    [Parameter] public EventCallback<TestSummary> OnSelectLiveTest { get; set; }
    [Parameter] public EventCallback<Services.Runs.Run> OnSelectLiveDownloads { get; set; }
    [Parameter] public EventCallback<(MouseEventArgs, TestSummary)> OnTestContextMenu { get; set; }
    /// <summary>Opens the given test's source in the editor; offered only when
    /// <see cref="TestSummary.SourcePath"/> is known.</summary>
    [Parameter] public EventCallback<TestSummary> OnOpenTestInEditor { get; set; }

    [Inject] private Services.RunService.RunHostService RunService { get; set; } = null!;
    [Inject] private Services.Runs.IRunQueue RunsSvc { get; set; } = null!;

    // ── search & filter ──────────────────────────────────────────────────
    /// <summary>The filter the user has set; <see cref="RunSearch.IsActive"/> decides
    /// whether the run tree filters at all.</summary>
    [Parameter] public RunSearch Search { get; set; } = RunSearch.None;
    /// <summary>Fires whenever the user changes or clears the search or filter.</summary>
    [Parameter] public EventCallback<RunSearch> OnSearchChanged { get; set; }

    /// <summary>The runs that <see cref="Search"/> matches.</summary>
    private IReadOnlyList<RunSummary> _matching = [];

    private bool _showAllHistory;
    private bool _filtersOpen;
    private const int RecentHistoryLimit = 8;

    /// <summary>
    /// _matching is recomputed whenever the parent passes new parameters, so the match count, the
    /// empty message and the visible groups all use the same list within one render.
    /// </summary>
    protected override void OnParametersSet()
        => _matching = RunHistoryList.Matching(Runs, Search);

    /// <summary>
    /// A null query from the input becomes an empty string, so Search.Query is never null.
    /// </summary>
    private Task QueryChangedAsync(string query)
        => ChangeSearchAsync(Search with { Query = query ?? "" });

    private Task FilterChangedAsync(RunFilter filter)
        => ChangeSearchAsync(Search with { Filter = filter });

    private Task ClearSearchAsync()
        => ChangeSearchAsync(RunSearch.None);

    /// <summary>
    /// The search is not stored here; the parent owns it and passes it back through Search, which
    /// then refreshes _matching.
    /// </summary>
    private Task ChangeSearchAsync(RunSearch search) => OnSearchChanged.InvokeAsync(search);

    private readonly LoopHandlers _loop = new();
    private Task SelectActiveAsync(Services.Runs.Run run) => OnSelectActive.InvokeAsync(run);
    private Task CancelRunAsync(Services.Runs.Run run) => OnCancelRun.InvokeAsync(run);
    private Task ToggleRunAsync(RunSummary run) => OnToggleRun.InvokeAsync(run);
    private Task RunContextMenuAsync(RunSummary run, MouseEventArgs e) => OnRunContextMenu.InvokeAsync((e, run));
    private Task SelectConversationAsync(RunSummary run) => OnSelectConversation.InvokeAsync(run);
    private Task SelectSummaryAsync(RunSummary run) => OnSelectSummary.InvokeAsync(run);
    private Task SelectDownloadsAsync(RunSummary run) => OnSelectDownloads.InvokeAsync(run);
    private Task OpenHtmlReportAsync(string path) => OnOpenHtmlReport.InvokeAsync(path);
    private Task SelectTestAsync(TestSummary test) => OnSelectTest.InvokeAsync(test);
    private Task SelectLiveDownloadsAsync(Services.Runs.Run run) => OnSelectLiveDownloads.InvokeAsync(run);
    private Task TestContextMenuAsync(TestSummary test, MouseEventArgs e) => OnTestContextMenu.InvokeAsync((e, test));
    /// <summary>
    /// The editor callback fires only when a source path is known, matching the disabled pencil, so
    /// a click that still gets through does nothing.
    /// </summary>
    private Task OpenInEditorAsync(TestSummary test) =>
        test.SourcePath is { } path
            ? OnOpenTestInEditor.InvokeAsync(test)
            : Task.CompletedTask;

    /// <summary>The tooltip for the pencil: opening a test's source in the editor.</summary>
    private static string OpenInEditorTitle(TestSummary test) =>
        test.SourcePath is { } path ? $"Open {path} in the editor" : "No test file is known for this folder";

    /// <summary>
    /// The history row's trailing when-word.
    /// Pure formatting lives in <see cref="RunHistoryList.When"/>.
    /// </summary>
    private static string RunWhen(RunSummary run) => RunHistoryList.When(run, RunHistoryList.Today());

    /// <summary>The status label's text treatment — the tone resolution lives in
    /// <see cref="Models.TestOutcomeDisplay"/> with the badges.</summary>
    private static string StatusTextClass(string status) => StatusTones.TextClass(Models.TestOutcomeDisplay.Tone(
        Engine.Results.TestOutcomes.FromReportVerdict(status)));

    /// <summary>The lucide icon name for a test's execution report, by state.</summary>
    private static string ReportStateIcon(Engine.Reporting.ExecutionReportState? state) => state switch
    {
        Engine.Reporting.ExecutionReportState.Ready => "file-text",
        Engine.Reporting.ExecutionReportState.Failed => "file-x",
        _ => "file",
    };

    /// <summary>Whether the report is still being written (the temporary state).</summary>
    private static bool IsReportPending(Engine.Reporting.ExecutionReportState? state) =>
        state is Engine.Reporting.ExecutionReportState.Queued or Engine.Reporting.ExecutionReportState.Writing;

    /// <summary>The report icon's colour: a failed report is tinted, the rest are muted.</summary>
    private static string ReportStateIconClass(Engine.Reporting.ExecutionReportState? state) => state switch
    {
        Engine.Reporting.ExecutionReportState.Failed => StatusTones.TextClass(StatusTone.Danger),
        _ => "text-muted-foreground",
    };

    /// <summary>The tooltip for the report icon — and the hint that right-click
    /// reaches the report.</summary>
    private static string ReportStateTitle(Engine.Reporting.ExecutionReportState? state) => state switch
    {
        Engine.Reporting.ExecutionReportState.Queued => "Execution report queued",
        Engine.Reporting.ExecutionReportState.Writing => "Writing the execution report…",
        Engine.Reporting.ExecutionReportState.Failed => "The execution report could not be written — right-click to try again",
        Engine.Reporting.ExecutionReportState.Ready => "Execution report",
        _ => "No execution report — right-click to generate one",
    };

    private void ShowAllHistory() => _showAllHistory = true;
    private void ShowRecentHistory() => _showAllHistory = false;

    /// <summary>The newest runs, grouped — or, with a search active, just what it matched.
    /// The grouping rules live in <see cref="RunHistoryList.Visible"/>.</summary>
    private IEnumerable<RunHistoryGroup> VisibleGroups =>
        RunHistoryList.Visible(_matching, SelectedRun, _showAllHistory || Search.IsActive, RunHistoryList.Today());

    // ── rendering ────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "flex flex-col min-h-0 h-full min-w-0");
        RenderHeader(builder, 2);
        RenderSearchBar(builder, 3);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex-1 overflow-auto py-1.5 px-1.5 min-h-0");

        // Active runs come from the injected queue, not from Runs, so the queued and running lists
        // follow the queue on every render while Runs holds only the finished history. Ended runs
        // are dropped here and appear in the history once Runs includes them.
        var activeRuns = RunsSvc.GetRuns()
            .Where(r => !r.IsEnded)
            .OrderByDescending(r => r.StartedAt)
            .ToList();
        // A run counts as queued while the queue gives it a reason; once the reason turns null the
        // same run moves under Running on the next render.
        var queuedRuns = activeRuns.Where(r => RunsSvc.QueuedReason(r) != null).ToList();
        // Except keeps the start-time order of activeRuns, so both lists stay newest first.
        var runningRuns = activeRuns.Except(queuedRuns).ToList();

        builder.OpenComponent<BackgroundRunRows>(6);
        builder.AddComponentParameter(7, "Runs", RunService.ActiveRunsOfOpenProject(RunsSvc));
        builder.AddComponentParameter(8, "OnSelect", EventCallback.Factory.Create<Host.HostedRun>(this, OnSelectBackground));
        // Background runs are cancelled through the host service directly, not through
        // OnCancelRun, which handles only queue runs.
        builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create<Host.HostedRun>(this,
            (Host.HostedRun run) => RunService.CancelAsync(run.RunId, default)));
        builder.CloseComponent();

        if (queuedRuns.Count > 0)
        {
            builder.OpenComponent<GroupHeading>(10);
            builder.AddComponentParameter(11, "Text", "Queued");
            builder.CloseComponent();
            foreach (var run in queuedRuns)
                RenderQueuedRun(builder, 12, run);
        }

        if (runningRuns.Count > 0)
        {
            builder.OpenComponent<GroupHeading>(13);
            builder.AddComponentParameter(14, "Text", "Running");
            builder.CloseComponent();
            foreach (var run in runningRuns)
                RenderRunningRun(builder, 15, run);
        }

        // The History heading is drawn only when queued or running rows sit above it; with none,
        // the history stands alone without a heading.
        if (activeRuns.Count > 0)
        {
            builder.OpenComponent<GroupHeading>(16);
            builder.AddComponentParameter(17, "Text", "History");
            builder.AddComponentParameter(18, "Class", "mt-3");
            builder.CloseComponent();
        }

        RenderHistory(builder, 19);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        // Each render helper opens a region, so it numbers its own frames from zero no matter
        // which sequence the caller passes.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-chrome-row gap-1");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "text-xs font-medium flex-1 min-w-0");
        builder.AddContent(4, "Runs ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "ml-1 tabular-nums text-xs text-muted-foreground");
        builder.AddContent(7, Runs.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bridavan-chrome-row__actions");

        builder.OpenComponent<BbButton>(10);
        builder.AddComponentParameter(11, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(12, "Size", ButtonSize.IconSmall);
        builder.AddComponentParameter(13, "title", "Collapse all");
        builder.AddComponentParameter(14, "AriaLabel", "Collapse all");
        // Collapse all is disabled when nothing is expanded, so it never fires a callback that
        // would do nothing.
        builder.AddComponentParameter(15, "Disabled", ExpandedRuns.Count == 0);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCollapseAll));
        builder.AddAttribute(17, "ChildContent", Icon("chevrons-down-up", 13));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(18);
        builder.AddComponentParameter(19, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(20, "Size", ButtonSize.IconSmall);
        builder.AddComponentParameter(21, "title", "Refresh");
        builder.AddComponentParameter(22, "AriaLabel", "Refresh");
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddAttribute(24, "ChildContent", Icon("refresh-cw", 13));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSearchBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-1.5 pt-1.5 flex items-center gap-1");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex-1 min-w-0");
        builder.OpenComponent<BbInput>(4);
        builder.AddComponentParameter(5, "Type", InputType.Search);
        builder.AddComponentParameter(6, "Placeholder", "Search runs…");
        builder.AddComponentParameter(7, "AriaLabel", "Search runs");
        builder.AddComponentParameter(8, "Class", "h-7 text-xs");
        builder.AddComponentParameter(9, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(10, "Value", Search.Query);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, QueryChangedAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<BbPopover>(12);
        // The popover's open state is kept here and updated through OpenChanged, so it stays open
        // across re-renders caused by filter changes.
        builder.AddComponentParameter(13, "Open", (bool?)_filtersOpen);
        builder.AddComponentParameter(14, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool open) => { _filtersOpen = open; }));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(popover =>
        {
            popover.OpenComponent<BbPopoverTrigger>(0);
            popover.AddAttribute(1, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbButton>(0);
                trigger.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
                trigger.AddComponentParameter(2, "Size", ButtonSize.IconSmall);
                // The filter button is tinted whenever any filter is set, even while the popover
                // is closed and the query is empty.
                trigger.AddComponentParameter(3, "Class", Search.Filter.IsEmpty ? "" : "text-primary bg-primary/10");
                trigger.AddComponentParameter(4, "title", "Filter runs");
                trigger.AddComponentParameter(5, "AriaLabel", "Filter runs");
                trigger.AddAttribute(6, "ChildContent", Icon("filter", 13));
                trigger.CloseComponent();
            }));
            popover.CloseComponent();

            popover.OpenComponent<BbPopoverContent>(2);
            popover.AddComponentParameter(3, "Side", PopoverSide.Bottom);
            popover.AddComponentParameter(4, "Align", PopoverAlign.End);
            popover.AddComponentParameter(5, "Offset", 6);
            popover.AddComponentParameter(6, "Class", "w-64 p-3");
            popover.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RunFilterFields>(0);
                content.AddComponentParameter(1, "Filter", Search.Filter);
                // The source choices come from all runs, not from the matches, so narrowing the
                // filter never removes the other choices.
                content.AddComponentParameter(2, "Sources", RunFilter.SourcesIn(Runs));
                content.AddComponentParameter(3, "OnFilterChanged", EventCallback.Factory.Create<RunFilter>(this, FilterChangedAsync));
                content.CloseComponent();
            }));
            popover.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The match count and Clear link show only while a search is active, e.g. "3 of 40 runs".
        if (Search.IsActive)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "px-3 pt-1.5 flex items-center gap-2 text-xs text-muted-foreground");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "tabular-nums");
            builder.AddContent(20, _matching.Count);
            builder.AddContent(21, " of ");
            builder.AddContent(22, Runs.Count);
            builder.AddContent(23, " runs");
            builder.CloseElement();

            builder.OpenComponent<TextLink>(24);
            builder.AddComponentParameter(25, "Tone", TextLinkTone.Muted);
            builder.AddComponentParameter(26, "Class", "ml-auto");
            builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearchAsync));
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(link => link.AddContent(0, "Clear")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderQueuedRun(RenderTreeBuilder builder, int sequence, Services.Runs.Run run)
    {
        // The queue reason is looked up again here; if it has turned null since the split, the row
        // still renders and says "starting…".
        var reason = RunsSvc.QueuedReason(run) ?? "starting…";
        var active = ActiveRun?.RunId == run.RunId;
        var (kindIcon, kindTitle) = RunDisplay.KindBadge(run.Plan);
        var (triggerIcon, triggerTitle) = RunDisplay.TriggerBadge(run.Source, run.SourceDetail);

        builder.OpenRegion(sequence);
        builder.OpenComponent<NavRow>(0);
        builder.AddComponentParameter(1, "Label", RunDisplay.Name(run));
        builder.AddComponentParameter(2, "Subtitle", reason);
        builder.AddComponentParameter(3, "Active", active);
        builder.AddComponentParameter(4, "Class", "group/queued");
        builder.AddComponentParameter(5, "title", reason);
        // _loop.For binds the loop's run to the handler, so each row reacts for its own run and
        // not for whichever run the loop reached last.
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<Services.Runs.Run>(run, SelectActiveAsync)));
        builder.AddAttribute(7, "Leading", (RenderFragment)(leading =>
        {
            leading.OpenElement(0, "span");
            leading.AddAttribute(1, "class", "inline-flex h-2 w-2 shrink-0 " + StatusTones.DotClass(StatusTone.Pending));
            leading.AddAttribute(2, "role", "img");
            leading.AddAttribute(3, "aria-label", "queued");
            leading.CloseElement();
            RenderKindIcon(leading, 4, "ml-2 shrink-0 text-muted-foreground", kindIcon, kindTitle, 13);
        }));
        builder.AddAttribute(8, "Trailing", (RenderFragment)(trailing =>
        {
            // The span stops the click from reaching the row, so pressing cancel does not also
            // select the queued run.
            trailing.OpenElement(0, "span");
            trailing.AddEventStopPropagationAttribute(1, "onclick", true);
            trailing.OpenComponent<BbButton>(2);
            trailing.AddComponentParameter(3, "Variant", ButtonVariant.Ghost);
            trailing.AddComponentParameter(4, "Size", ButtonSize.IconSmall);
            trailing.AddComponentParameter(5, "Class", "opacity-0 group-hover/queued:opacity-100 focus-visible:opacity-100");
            trailing.AddComponentParameter(6, "title", "Cancel this queued run");
            trailing.AddComponentParameter(7, "AriaLabel", "Cancel queued run " + RunDisplay.Name(run));
            trailing.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<Services.Runs.Run>(run, CancelRunAsync)));
            trailing.AddAttribute(9, "ChildContent", Icon("x", 12));
            trailing.CloseComponent();
            trailing.CloseElement();
            RenderTriggerIcon(trailing, 10, triggerIcon, triggerTitle, 13);
        }));
        builder.CloseComponent();

        // A queued run can be the expanded live run, but it has no tests yet; LiveRunRows is given
        // only the rows and the empty text, with no downloads or handlers.
        if (ExpandedLiveRun?.RunId == run.RunId)
        {
            builder.OpenComponent<LiveRunRows>(9);
            builder.AddComponentParameter(10, "Rows", LiveTests);
            builder.AddComponentParameter(11, "EmptyText", "Its tests are listed once the run starts.");
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    private void RenderRunningRun(RenderTreeBuilder builder, int sequence, Services.Runs.Run run)
    {
        var active = ActiveRun?.RunId == run.RunId;
        var (kindIcon, kindTitle) = RunDisplay.KindBadge(run.Plan);
        var (triggerIcon, triggerTitle) = RunDisplay.TriggerBadge(run.Source, run.SourceDetail);

        builder.OpenRegion(sequence);
        builder.OpenComponent<NavRow>(0);
        builder.AddComponentParameter(1, "Label", RunDisplay.Name(run));
        builder.AddComponentParameter(2, "Active", active);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<Services.Runs.Run>(run, SelectActiveAsync)));
        builder.AddAttribute(4, "Leading", (RenderFragment)(leading =>
        {
            leading.OpenElement(0, "span");
            leading.AddAttribute(1, "class", "inline-flex h-2 w-2 shrink-0 " + StatusTones.DotClass(RunDisplay.Tone(run.Status)));
            leading.AddAttribute(2, "role", "img");
            leading.AddAttribute(3, "aria-label", run.Status);
            leading.AddAttribute(4, "title", run.Status);
            leading.CloseElement();
            RenderKindIcon(leading, 5, "ml-2 shrink-0 text-muted-foreground", kindIcon, kindTitle, 13);
        }));
        builder.AddAttribute(5, "Trailing", (RenderFragment)(trailing =>
            RenderTriggerIcon(trailing, 0, triggerIcon, triggerTitle, 13)));
        builder.CloseComponent();

        if (ExpandedLiveRun?.RunId == run.RunId)
        {
            builder.OpenComponent<LiveRunRows>(6);
            builder.AddComponentParameter(7, "Rows", LiveTests);
            builder.AddComponentParameter(8, "Downloads", LiveDownloads);
            builder.AddComponentParameter(9, "SelectedTestFolder", SelectedTest?.Folder);
            // The downloads row is marked active only when the selected history entry is this
            // run's workspace folder, so a run that shows downloads elsewhere does not light it
            // up.
            builder.AddComponentParameter(10, "ShowingDownloads", ShowingDownloads && SelectedRun?.FullPath == run.AgentWorkspace);
            builder.AddComponentParameter(11, "OnSelectTest", EventCallback.Factory.Create<TestSummary>(this, OnSelectLiveTest));
            builder.AddComponentParameter(12, "OnSelectDownloads", EventCallback.Factory.Create(this, _loop.For<Services.Runs.Run>(run, SelectLiveDownloadsAsync)));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    private void RenderHistory(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        // The empty message depends on Runs, not on _matching: with no runs at all the user is
        // told how to start one, whereas an active search that matches nothing gets its own
        // message.
        if (Runs.Count == 0)
        {
            builder.AddMarkupContent(0,
                "<div class=\"px-4 py-10 text-center text-xs text-muted-foreground\">" +
                "No runs yet. Trigger a run from <span class=\"font-mono\">Tests</span> " +
                "and the output will land in <span class=\"font-mono\">agent_workspace/</span>.</div>");
        }
        else if (Search.IsActive && _matching.Count == 0)
        {
            builder.AddMarkupContent(1,
                "<div class=\"px-4 py-10 text-center text-xs text-muted-foreground\">No runs match.</div>");
        }
        else
        {
            foreach (var group in VisibleGroups)
            {
                builder.OpenComponent<GroupHeading>(2);
                builder.AddComponentParameter(3, "Text", group.Label);
                builder.CloseComponent();
                foreach (var run in group.Runs)
                    RenderHistoryRun(builder, 4, run);
            }

            // The two buttons show only without a search and only when there are more than
            // RecentHistoryLimit runs; with 8 or fewer runs neither appears. The count shown is
            // all runs, not just the groups now visible.
            if (!Search.IsActive && !_showAllHistory && Runs.Count > RecentHistoryLimit)
            {
                builder.OpenComponent<BbButton>(5);
                builder.AddComponentParameter(6, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(7, "Size", ButtonSize.Small);
                builder.AddComponentParameter(8, "Class", "w-full mt-1 text-muted-foreground");
                builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllHistory));
                builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(0, "Show all ");
                    content.AddContent(1, Runs.Count);
                    content.AddContent(2, " runs");
                }));
                builder.CloseComponent();
            }
            else if (!Search.IsActive && _showAllHistory && Runs.Count > RecentHistoryLimit)
            {
                builder.OpenComponent<BbButton>(11);
                builder.AddComponentParameter(12, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(13, "Size", ButtonSize.Small);
                builder.AddComponentParameter(14, "Class", "w-full mt-1 text-muted-foreground");
                builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowRecentHistory));
                builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Show recent only")));
                builder.CloseComponent();
            }
        }
        builder.CloseRegion();
    }

    private void RenderHistoryRun(RenderTreeBuilder builder, int sequence, RunSummary run)
    {
        // Selection is by reference, so a RunSummary rebuilt with the same path is not highlighted
        // until SelectedRun points to the new instance; expansion below is by FullPath and
        // survives rebuilds.
        var selected = ReferenceEquals(run, SelectedRun);
        var expanded = ExpandedRuns.Contains(run.FullPath);
        var (kindIcon, kindTitle) = RunDisplay.KindBadge(run.Plan);
        var (triggerIcon, triggerTitle) = RunDisplay.TriggerBadge(run.Source, run.SourceDetail);

        builder.OpenRegion(sequence);
        builder.OpenComponent<NavRow>(0);
        builder.AddComponentParameter(1, "Label", run.Title);
        builder.AddComponentParameter(2, "Active", selected);
        builder.AddComponentParameter(3, "title", run.DisplayName + " — right-click for actions");
        // aria-expanded is passed as the string "true" or "false" so the attribute is always
        // present, telling assistive tech the row can expand even while collapsed.
        builder.AddComponentParameter(4, "aria-expanded", expanded ? "true" : "false");
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<RunSummary>(run, ToggleRunAsync)));
        builder.AddComponentParameter(6, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<RunSummary, MouseEventArgs>(run, RunContextMenuAsync)));
        builder.AddAttribute(7, "Leading", (RenderFragment)(leading =>
            RenderKindIcon(leading, 0, "shrink-0 text-muted-foreground", kindIcon, kindTitle, 12)));
        builder.AddAttribute(8, "Trailing", (RenderFragment)(trailing =>
        {
            RenderTriggerIcon(trailing, 0, triggerIcon, triggerTitle, 12);
            trailing.OpenElement(1, "span");
            trailing.AddAttribute(2, "class", "shrink-0");
            trailing.AddContent(3, RunWhen(run));
            trailing.CloseElement();
        }));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RunTally>(0);
            content.AddComponentParameter(1, "Outcomes", ConversationHeadline.Tally(run));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        if (expanded)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ml-3 pl-1.5 border-l border-border mb-1.5");

            if (run.ConversationPath != null)
            {
                builder.OpenComponent<NavRow>(12);
                builder.AddComponentParameter(13, "Label", "Conversation log");
                builder.AddComponentParameter(14, "Icon", "messages-square");
                builder.AddComponentParameter(15, "Active", selected && ShowingConversation);
                // The tour anchors go only on the selected run's rows, so each data-tour value
                // marks one element and not one per expanded run.
                builder.AddComponentParameter(16, "data-tour", selected ? "run-conversation" : null);
                builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<RunSummary>(run, SelectConversationAsync)));
                builder.CloseComponent();
            }

            if (run.SummaryReportPath != null)
            {
                builder.OpenComponent<NavRow>(18);
                builder.AddComponentParameter(19, "Label", "Summary report");
                builder.AddComponentParameter(20, "Icon", "clipboard-list");
                builder.AddComponentParameter(21, "Active", selected && ShowingSummary);
                builder.AddComponentParameter(22, "data-tour", selected ? "run-summary" : null);
                builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<RunSummary>(run, SelectSummaryAsync)));
                builder.CloseComponent();
            }

            if (run.DownloadedFiles.Count > 0)
            {
                builder.OpenComponent<NavRow>(24);
                builder.AddComponentParameter(25, "Label", "Downloads");
                builder.AddComponentParameter(26, "Icon", "download");
                builder.AddComponentParameter(27, "Active", selected && ShowingDownloads);
                builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<RunSummary>(run, SelectDownloadsAsync)));
                builder.AddAttribute(29, "Trailing", (RenderFragment)(trailing => trailing.AddContent(0, run.DownloadedFiles.Count)));
                builder.CloseComponent();
            }

            // Each developer report gets its own row; they share one sequence number, which Blazor
            // permits inside a loop.
            foreach (var report in run.HtmlReports)
            {
                builder.OpenComponent<NavRow>(30);
                builder.AddComponentParameter(31, "Label", "Developer Report");
                builder.AddComponentParameter(32, "Icon", "file-code");
                builder.AddComponentParameter(33, "title", "Open the developer report in the browser");
                builder.AddComponentParameter(34, "data-tour", selected ? "run-developer-report" : null);
                builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(report, OpenHtmlReportAsync)));
                builder.AddAttribute(36, "Trailing", Icon("external-link", 12));
                builder.CloseComponent();
            }

            // With no tests the expanded run says so, rather than ending after the artifact rows
            // with nothing below.
            if (run.Tests.Count == 0)
            {
                builder.AddMarkupContent(37, "<div class=\"px-2 py-2 text-xs text-muted-foreground\">No test artifacts in this run.</div>");
            }
            else
            {
                foreach (var test in run.Tests)
                    RenderTestRow(builder, 38, test);
            }

            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderTestRow(RenderTreeBuilder builder, int sequence, TestSummary test)
    {
        // As with runs, the test row is highlighted by reference equality with SelectedTest.
        var selected = ReferenceEquals(test, SelectedTest);

        builder.OpenRegion(sequence);
        builder.OpenComponent<NavRow>(0);
        builder.AddComponentParameter(1, "Label", test.Name);
        builder.AddComponentParameter(2, "MonoLabel", true);
        builder.AddComponentParameter(3, "Active", selected);
        builder.AddComponentParameter(4, "Class", "group/test");
        builder.AddComponentParameter(5, "title", test.Name + " — right-click for actions");
        builder.AddComponentParameter(6, "data-tour", selected ? "run-test-report" : null);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestSummary>(test, SelectTestAsync)));
        builder.AddComponentParameter(8, "OnContextMenu", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestSummary, MouseEventArgs>(test, TestContextMenuAsync)));
        builder.AddAttribute(9, "Leading", (RenderFragment)(leading =>
        {
            leading.OpenElement(0, "span");
            leading.AddAttribute(1, "class", "shrink-0 inline-flex");
            leading.AddAttribute(2, "title", ReportStateTitle(test.ReportState));
            // While the report is queued or being written a spinner replaces the state icon; the
            // title still gives the state.
            if (IsReportPending(test.ReportState))
            {
                leading.OpenComponent<BbSpinner>(3);
                leading.AddComponentParameter(4, "Size", SpinnerSize.Small);
                leading.CloseComponent();
            }
            else
            {
                leading.OpenComponent<LucideIcon>(5);
                leading.AddComponentParameter(6, "Name", ReportStateIcon(test.ReportState));
                leading.AddComponentParameter(7, "Size", 13);
                leading.AddComponentParameter(8, "Class", ReportStateIconClass(test.ReportState));
                leading.CloseComponent();
            }
            leading.CloseElement();
        }));
        builder.AddAttribute(10, "Trailing", (RenderFragment)(trailing =>
        {
            var status = test.Status;
            // Tests with no result show "none", except lifecycle artifacts, which get no result
            // label at all.
            if (status != null)
            {
                trailing.OpenElement(0, "span");
                trailing.AddAttribute(1, "class", "font-medium " + StatusTextClass(status));
                trailing.AddContent(2, status);
                trailing.CloseElement();
            }
            else if (!RunSummary.IsLifecycleArtifact(test.Name))
            {
                trailing.AddMarkupContent(3, "<span title=\"This test recorded no result\">none</span>");
            }

            trailing.OpenElement(4, "span");
            // Stops the pencil click from reaching the row, so opening the editor does not also
            // select the test.
            trailing.AddEventStopPropagationAttribute(5, "onclick", true);
            trailing.OpenComponent<BbButton>(6);
            trailing.AddComponentParameter(7, "Variant", ButtonVariant.Ghost);
            trailing.AddComponentParameter(8, "Size", ButtonSize.IconSmall);
            trailing.AddComponentParameter(9, "Class", "opacity-0 group-hover/test:opacity-100 focus-visible:opacity-100");
            // The pencil is disabled without a source path; the tooltip then says no test file is
            // known.
            trailing.AddComponentParameter(10, "Disabled", test.SourcePath == null);
            trailing.AddComponentParameter(11, "title", OpenInEditorTitle(test));
            trailing.AddComponentParameter(12, "AriaLabel", "Open " + test.Name + " in the editor");
            trailing.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<TestSummary>(test, OpenInEditorAsync)));
            trailing.AddAttribute(14, "ChildContent", Icon("pencil", 12));
            trailing.CloseComponent();
            trailing.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A run's kind icon inside a titled span.</summary>
    private static void RenderKindIcon(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string title, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, "data-icon", icon);
        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", icon);
        builder.AddComponentParameter(6, "Size", size);
        builder.AddComponentParameter(7, "AriaLabel", title);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A run's trigger badge inside a titled span.</summary>
    private static void RenderTriggerIcon(RenderTreeBuilder builder, int sequence, string icon, string title, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "shrink-0");
        builder.AddAttribute(2, "title", title);
        builder.OpenComponent<LucideIcon>(3);
        builder.AddComponentParameter(4, "Name", icon);
        builder.AddComponentParameter(5, "Size", size);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static RenderFragment Icon(string name, int size) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
    };
}
