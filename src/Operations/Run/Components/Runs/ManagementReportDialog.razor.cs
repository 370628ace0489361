using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Builds a pass-rate report over a date range of runs: the runs found in the range, every one included and
/// toggled with a checkbox to exclude it from the result, and the report shown once it has been generated.
/// </summary>
public class ManagementReportDialog : ComponentBase
{
	/// <summary>The range shortcuts — "the last N days" — offered above the range pickers.</summary>
	private static readonly int[] RangePresets = [7, 30, 90];

	private const string InputClass = "block w-full h-8 px-2 text-sm border border-input rounded-md bg-background";
	private const int DefaultRangeDays = 30;

	/// <summary>Collapses a loop variable to one instance per iteration, for use in a markup lambda.</summary>
	private readonly LoopHandlers _loop = new();

	/// <summary>The runs the user has unticked; every other run in the range counts.</summary>
	private readonly HashSet<string> _excluded = new(StringComparer.Ordinal);

	/// <summary>
	/// The runs the user has marked by clicking them — a click alone leaves one marked, and Cmd/Ctrl-click
	/// adds more — so a decision made on one row applies to all of them.
	/// </summary>
	private readonly HashSet<string> _marked = new(StringComparer.Ordinal);

	/// <summary>The folder a plain or Ctrl/Cmd-click chose, which a Shift-click extends a range from.</summary>
	private string? _anchor;

	/// <summary>
	/// The step starts as Select, the enum's default, so the selection page is shown before
	/// anything has been generated.
	/// </summary>
	private Step _step;
	private IReadOnlyList<ManagementRunRecord> _runs = [];
	private IReadOnlyList<ManagementRunRow> _inRange = [];
	private DateOnly _from;
	private DateOnly _to;
	private string? _softwareVersion;
	private string? _author;
	private string? _preparedFor;
	private string? _reference;
	private string? _runName;
	private string? _remarks;
	private bool _writeMissing;
	private int _missingReports;
	private int _reportsTotal;
	private int _reportsDone;
	private bool _includeReports;
	private string? _error;

	[Parameter]
	public bool Open { get; set; }

	[Parameter]
	public EventCallback OnClose { get; set; }

	[Inject]
	private ToastService Toast { get; set; } = null!;

	[Inject]
	private ExecutionReportService Reports { get; set; } = null!;

	[Inject]
	private ReportExportService Exporter { get; set; } = null!;

	[Inject]
	private ProjectManager Project { get; set; } = null!;

	private ManagementReport? _report;

	/// <summary>The finished report, held until the user chooses what to do with it.</summary>
	private byte[]? _pdf;

	/// <summary>
	/// This flag records whether Open was already true on the previous parameter update, so a fresh
	/// open can be told apart from a re-render.
	/// </summary>
	private bool _wasOpen;

	/// <summary>True while the progress view is on screen, so neither escape nor the close button ends it early.</summary>
	private bool Busy => _step is Step.WritingReports or Step.Generating;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Nothing is rendered while the dialog is closed or when no project is open. The dialog
		// has no content without a project.
		if (!Open || Project.Current is not { } project)
		{
			return;
		}
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
		builder.AddAttribute(2, "role", "dialog");
		builder.AddAttribute(3, "aria-modal", "true");
		builder.AddAttribute(4, "aria-label", "Management report");
		builder.AddAttribute(5, "tabindex", "-1");
		// Escape is ignored while reports are being written or the report generated. Closing
		// mid-way would drop the progress view while that work continues.
		builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
		{
			if (e.Key == "Escape" && !Busy)
			{
				_ = OnClose.InvokeAsync();
			}
		}));
		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "w-full max-w-xl mx-4 max-h-[85vh] rounded-lg border bg-card shadow-xl flex flex-col");
		// Clicks inside the panel stop here and do not reach the backdrop element around it.
		builder.AddEventStopPropagationAttribute(9, "onclick", true);
		BuildHeader(builder, project.Name);
		switch (_step)
		{
			case Step.WritingReports:
			case Step.Generating:
				BuildProgress(builder);
				break;
			case Step.Ready:
				BuildResult(builder);
				break;
			default:
				BuildSelection(builder);
				break;
		}
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>The title bar — the project's name, and a close button unless work is under way.</summary>
	private void BuildHeader(RenderTreeBuilder builder, string projectName)
	{
		builder.OpenElement(10, "header");
		builder.AddAttribute(11, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");
		AddIcon(builder, 12, "file-chart-column", 16, "text-muted-foreground");
		builder.AddMarkupContent(17, "<h2 class=\"text-base font-semibold\">Management report</h2>");
		builder.OpenElement(18, "span");
		builder.AddAttribute(19, "class", "text-xs text-muted-foreground truncate");
		builder.AddContent(20, projectName);
		builder.CloseElement();
		if (!Busy)
		{
			builder.OpenElement(21, "button");
			builder.AddAttribute(22, "type", "button");
			builder.AddAttribute(23, "class", "ml-auto text-muted-foreground hover:text-foreground p-1 rounded");
			builder.AddAttribute(24, "title", "Close");
			builder.AddAttribute(25, "aria-label", "Close");
			builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
			AddIcon(builder, 27, "x", 16);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <summary>The spinner and the progress text shown while reports are written or the report is built.</summary>
	private void BuildProgress(RenderTreeBuilder builder)
	{
		builder.OpenElement(30, "div");
		builder.AddAttribute(31, "class", "px-5 py-12 flex flex-col items-center gap-3 text-sm text-muted-foreground");
		builder.AddAttribute(32, "role", "status");
		AddIcon(builder, 33, "loader-circle", 22, "animate-spin");
		builder.OpenElement(38, "div");
		builder.AddContent(39, ProgressText());
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>The result page — the summary and the export actions.</summary>
	private void BuildResult(RenderTreeBuilder builder)
	{
		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "px-5 py-6 space-y-4");
		builder.OpenElement(42, "div");
		builder.AddAttribute(43, "class", "flex items-start gap-2 text-sm");
		AddIcon(builder, 44, "circle-check", 16, "text-primary shrink-0 mt-0.5");
		builder.OpenElement(49, "div");
		builder.AddMarkupContent(50, "<div class=\"font-medium\">The report is ready.</div>");
		builder.OpenElement(51, "div");
		builder.AddAttribute(52, "class", "text-xs text-muted-foreground");
		builder.AddContent(53, ReadySummary());
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(55, "div");
		builder.AddAttribute(56, "class", "flex flex-wrap items-center gap-2");
		AddButton(builder, 57, ButtonVariant.Default, Click(DownloadPdfAsync), IconLabel("download", "Download PDF"));
		// The Open button appears only when the export service reports that it can open files.
		if (Exporter.CanOpen)
		{
			AddButton(builder, 67, ButtonVariant.Outline, Click(OpenPdfAsync), IconLabel("external-link", "Open"));
		}
		AddButton(builder, 77, ButtonVariant.Ghost, Click(DownloadJsonAsync), IconLabel("braces", "Download JSON"));
		AddButton(builder, 88, ButtonVariant.Ghost, Click(DownloadJUnitAsync), IconLabel("file-code", "Download JUnit XML"));
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(99, "footer");
		builder.AddAttribute(100, "class", "px-5 py-3 border-t flex justify-end gap-2 shrink-0");
		AddButton(builder, 101, ButtonVariant.Outline, Click(BackToSelection), Label("Change selection"));
		AddButton(builder, 108, ButtonVariant.Outline, EventCallback.Factory.Create<MouseEventArgs>(this, OnClose), Label("Done"));
		builder.CloseElement();
	}

	/// <summary>The selection page — range, name filter, the runs, the optional details and the generate button.</summary>
	private void BuildSelection(RenderTreeBuilder builder)
	{
		builder.OpenElement(114, "div");
		builder.AddAttribute(115, "class", "flex-1 min-h-0 overflow-y-auto px-5 py-4 space-y-4");
		if (_error is { } error)
		{
			builder.OpenElement(116, "div");
			builder.AddAttribute(117, "class", "rounded-md border border-destructive/40 px-3 py-2 text-xs text-destructive");
			builder.AddContent(118, error);
			builder.CloseElement();
		}

		builder.OpenElement(119, "div");
		builder.AddAttribute(120, "class", "space-y-2");
		builder.AddMarkupContent(121, "<div class=\"text-xs font-semibold text-muted-foreground\">Date range</div>");
		builder.OpenElement(122, "div");
		builder.AddAttribute(123, "class", "flex flex-wrap items-end gap-2");
		builder.OpenElement(124, "input");
		builder.AddAttribute(125, "type", "date");
		builder.AddAttribute(126, "class", "h-8 px-2 text-sm border border-input rounded-md bg-background");
		builder.AddAttribute(127, "aria-label", "From");
		builder.AddAttribute(128, "value", _from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		builder.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromChanged));
		builder.CloseElement();
		builder.AddMarkupContent(131, "<span class=\"text-xs text-muted-foreground pb-2\">to</span>");
		builder.OpenElement(132, "input");
		builder.AddAttribute(133, "type", "date");
		builder.AddAttribute(134, "class", "h-8 px-2 text-sm border border-input rounded-md bg-background");
		builder.AddAttribute(135, "aria-label", "To");
		builder.AddAttribute(136, "value", _to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		builder.AddAttribute(137, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToChanged));
		builder.CloseElement();
		foreach (var days in RangePresets)
		{
			AddButton(
				builder,
				138,
				ButtonVariant.Ghost,
				EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<int>(days, SetLastDays)),
				content =>
				{
					content.AddContent(0, days);
					content.AddContent(1, " days");
				});
		}
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(146, "div");
		builder.AddAttribute(147, "class", "space-y-2");
		builder.AddMarkupContent(148, "<div class=\"text-xs font-semibold text-muted-foreground\">Run name</div>");
		builder.OpenElement(149, "div");
		builder.AddAttribute(150, "class", "relative");
		AddIcon(builder, 151, "search", 13, "absolute left-2.5 top-1/2 -translate-y-1/2 text-muted-foreground");
		builder.OpenElement(156, "input");
		builder.AddAttribute(157, "class", InputClass + " pl-8");
		builder.AddAttribute(158, "aria-label", "Filter runs by name");
		builder.AddAttribute(159, "placeholder", "Filter runs by name, e.g. Nightly");
		builder.AddAttribute(160, "value", _runName);
		builder.AddAttribute(161, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRunNameInput));
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(163, "div");
		builder.AddAttribute(164, "class", "space-y-1");
		builder.OpenElement(165, "div");
		builder.AddAttribute(166, "class", "flex items-center gap-2");
		builder.AddMarkupContent(167, "<span class=\"text-xs font-semibold text-muted-foreground\">Runs</span>");
		builder.OpenElement(168, "span");
		builder.AddAttribute(169, "class", "text-xs text-muted-foreground");
		builder.AddContent(170, CountedRuns());
		builder.AddContent(171, " of ");
		builder.AddContent(172, _inRange.Count);
		builder.AddContent(173, " included");
		builder.CloseElement();
		if (_inRange.Count > 0)
		{
			builder.OpenElement(174, "span");
			builder.AddAttribute(175, "class", "ml-auto flex items-center gap-1");
			AddButton(builder, 176, ButtonVariant.Ghost, Click(SelectAll), Label("Select all"));
			AddButton(builder, 183, ButtonVariant.Ghost, Click(UnselectAll), Label("Unselect all"));
			builder.CloseElement();
		}
		builder.CloseElement();
		if (_marked.Count > 0)
		{
			builder.OpenElement(189, "div");
			builder.AddAttribute(190, "class", "flex items-center gap-2 rounded-md bg-primary/5 px-3 py-1 text-xs");
			builder.AddAttribute(191, "role", "status");
			builder.OpenElement(192, "span");
			builder.AddAttribute(193, "class", "font-medium");
			builder.AddContent(194, _marked.Count);
			builder.AddContent(195, " marked");
			builder.CloseElement();
			builder.OpenElement(197, "span");
			builder.AddAttribute(198, "class", "ml-auto flex items-center gap-1");
			AddButton(builder, 199, ButtonVariant.Ghost, Click(IncludeMarked), Label("Include"));
			AddButton(builder, 206, ButtonVariant.Ghost, Click(ExcludeMarked), Label("Exclude"));
			AddButton(builder, 213, ButtonVariant.Ghost, Click(ClearMarks), Label("Clear"));
			builder.CloseElement();
			builder.CloseElement();
		}
		if (_inRange.Count == 0)
		{
			builder.AddMarkupContent(219, "<div class=\"rounded-md border px-3 py-6 text-center text-sm text-muted-foreground\">No runs in this range.</div>");
		}
		else
		{
			builder.OpenElement(220, "div");
			builder.AddAttribute(221, "class", "rounded-md border max-h-64 overflow-y-auto divide-y select-none");
			builder.AddAttribute(222, "role", "listbox");
			builder.AddAttribute(223, "aria-multiselectable", "true");
			builder.AddAttribute(224, "aria-label", "Runs");
			foreach (var run in _inRange)
			{
				builder.OpenElement(225, "div");
				builder.AddAttribute(226, "class", RowClass(run));
				builder.AddAttribute(227, "role", "option");
				builder.AddAttribute(228, "aria-selected", _marked.Contains(run.Folder) ? "true" : "false");
				// The loop helper ties each row's handler to that row's folder. Each click then
				// acts on its own run rather than on the last one rendered.
				builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(run.Folder, OnRowClick)));
				builder.OpenElement(230, "input");
				builder.AddAttribute(231, "type", "checkbox");
				builder.AddAttribute(232, "class", "h-4 w-4 shrink-0");
				builder.AddAttribute(233, "checked", !run.Excluded);
				builder.AddAttribute(234, "aria-label", "Include " + run.Title);
				// Stopping the click on the checkbox keeps the row's click handler from running
				// too. Otherwise one click would toggle the run twice, once as a checkbox change
				// and once as a row click.
				builder.AddEventStopPropagationAttribute(235, "onclick", true);
				builder.AddAttribute(236, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _loop.For<string>(run.Folder, ToggleExcluded)));
				builder.CloseElement();
				builder.OpenElement(238, "span");
				builder.AddAttribute(239, "class", "tabular-nums text-xs shrink-0");
				builder.AddContent(240, run.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
				builder.CloseElement();
				builder.OpenElement(242, "span");
				builder.AddAttribute(243, "class", "truncate flex-1");
				builder.AddContent(244, run.Title);
				builder.CloseElement();
				builder.OpenElement(246, "span");
				builder.AddAttribute(247, "class", "text-xs text-muted-foreground shrink-0");
				builder.AddContent(248, run.Device ?? "");
				builder.CloseElement();
				builder.OpenElement(250, "span");
				builder.AddAttribute(251, "class", "text-xs tabular-nums shrink-0");
				builder.AddContent(252, run.Counts.Passed);
				builder.AddContent(253, "/");
				builder.AddContent(254, run.Counts.Executed);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.AddMarkupContent(256, "<div class=\"text-[11px] text-muted-foreground\">Cmd- or Ctrl-click marks several runs, Shift-click a range; a checkbox then applies to every marked run.</div>");
		}
		builder.CloseElement();

		builder.OpenElement(258, "div");
		builder.AddAttribute(259, "class", "space-y-2");
		builder.AddMarkupContent(260, "<div class=\"text-xs font-semibold text-muted-foreground\">Additional information <span class=\"font-normal\">— all optional</span></div>");
		builder.OpenElement(261, "div");
		builder.AddAttribute(262, "class", "grid grid-cols-2 gap-2");
		builder.OpenElement(263, "input");
		builder.AddAttribute(264, "class", InputClass);
		builder.AddAttribute(265, "aria-label", "Software version");
		builder.AddAttribute(266, "placeholder", "Software version, e.g. 4.2.1");
		builder.AddAttribute(267, "value", _softwareVersion);
		builder.AddAttribute(268, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSoftwareVersionChanged));
		builder.CloseElement();
		builder.OpenElement(270, "input");
		builder.AddAttribute(271, "class", InputClass);
		builder.AddAttribute(272, "aria-label", "Author");
		builder.AddAttribute(273, "placeholder", "Author");
		builder.AddAttribute(274, "value", _author);
		builder.AddAttribute(275, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAuthorChanged));
		builder.CloseElement();
		builder.OpenElement(277, "input");
		builder.AddAttribute(278, "class", InputClass);
		builder.AddAttribute(279, "aria-label", "Prepared for");
		builder.AddAttribute(280, "placeholder", "Prepared for, e.g. a customer or team");
		builder.AddAttribute(281, "value", _preparedFor);
		builder.AddAttribute(282, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPreparedForChanged));
		builder.CloseElement();
		builder.OpenElement(284, "input");
		builder.AddAttribute(285, "class", InputClass);
		builder.AddAttribute(286, "aria-label", "Reference");
		builder.AddAttribute(287, "placeholder", "Reference, e.g. QA-2026-041");
		builder.AddAttribute(288, "value", _reference);
		builder.AddAttribute(289, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnReferenceChanged));
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(291, "textarea");
		builder.AddAttribute(292, "class", "block w-full px-2 py-1.5 text-sm border border-input rounded-md bg-background");
		builder.AddAttribute(293, "rows", "2");
		builder.AddAttribute(294, "aria-label", "Remarks");
		builder.AddAttribute(295, "placeholder", "Remarks — shown in the report's overview");
		builder.AddAttribute(296, "value", _remarks);
		builder.AddAttribute(297, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRemarksChanged));
		builder.CloseElement();
		builder.OpenElement(299, "label");
		builder.AddAttribute(300, "class", "flex items-center gap-2 text-sm");
		builder.OpenElement(301, "input");
		builder.AddAttribute(302, "type", "checkbox");
		builder.AddAttribute(303, "class", "h-4 w-4");
		builder.AddAttribute(304, "checked", _includeReports);
		builder.AddAttribute(305, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleReports));
		builder.CloseElement();
		builder.AddContent(306, "Bundle the execution reports");
		builder.CloseElement();
		builder.OpenElement(308, "label");
		builder.AddAttribute(309, "class", "flex items-center gap-2 text-sm pl-6 " + (_includeReports ? "" : "opacity-50"));
		builder.OpenElement(310, "input");
		builder.AddAttribute(311, "type", "checkbox");
		builder.AddAttribute(312, "class", "h-4 w-4");
		builder.AddAttribute(313, "aria-label", "Generate missing execution reports first");
		builder.AddAttribute(314, "checked", _writeMissing);
		// The box stays unusable until reports are bundled and at least one is missing. Its ticked
		// state is kept while it is disabled, yet GenerateAsync ignores it unless both conditions
		// hold.
		builder.AddAttribute(315, "disabled", !_includeReports || _missingReports == 0);
		builder.AddAttribute(316, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleWriteMissing));
		builder.CloseElement();
		builder.AddContent(317, "Generate missing execution reports first");
		builder.OpenElement(318, "span");
		builder.AddAttribute(319, "class", "text-xs text-muted-foreground");
		builder.AddContent(320, MissingText());
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(322, "footer");
		builder.AddAttribute(323, "class", "px-5 py-3 border-t flex justify-end gap-2 shrink-0");
		AddButton(builder, 324, ButtonVariant.Outline, EventCallback.Factory.Create<MouseEventArgs>(this, OnClose), Label("Cancel"));
		// Generate needs at least one counted run. An empty range, or one where every run is
		// unticked, disables it.
		AddButton(builder, 331, ButtonVariant.Default, Click(GenerateAsync), IconLabel("file-chart-column", "Generate"), disabled: CountedRuns() == 0);
		builder.CloseElement();
	}

	private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

	private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

	/// <summary>A small button of the given variant.</summary>
	private static void AddButton(
		RenderTreeBuilder builder,
		int sequence,
		ButtonVariant variant,
		EventCallback<MouseEventArgs> onClick,
		RenderFragment content,
		bool? disabled = null)
	{
		// Each button opens its own region, so the sequence numbers inside can restart at 0 and
		// the same helper can be reused at many places in one element.
		builder.OpenRegion(sequence);
		builder.OpenComponent<BbButton>(0);
		builder.AddComponentParameter(1, "Variant", variant);
		builder.AddComponentParameter(2, "Size", ButtonSize.Small);
		if (disabled is { } isDisabled)
		{
			builder.AddComponentParameter(3, "Disabled", isDisabled);
		}
		builder.AddComponentParameter(4, "OnClick", onClick);
		builder.AddComponentParameter(5, "ChildContent", content);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size, string? cssClass = null)
	{
		// The region lets the fixed inner sequence numbers 0 to 3 repeat for every icon.
		builder.OpenRegion(sequence);
		builder.OpenComponent<LucideIcon>(0);
		builder.AddComponentParameter(1, "Name", name);
		builder.AddComponentParameter(2, "Size", size);
		if (cssClass is not null)
		{
			builder.AddComponentParameter(3, "Class", cssClass);
		}
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private static RenderFragment Label(string text) => content => content.AddContent(0, text);

	private static RenderFragment IconLabel(string icon, string text) => content =>
	{
		AddIcon(content, 0, icon, 13, "mr-1.5");
		content.AddContent(1, text);
	};

	protected override void OnInitialized()
	{
		SetRange(DefaultRangeDays);
	}

	protected override void OnParametersSet()
	{
		// Loading happens only when the dialog goes from closed to open. Other parameter updates
		// made while it is open keep the user's step, choices and marks.
		if (Open && !_wasOpen)
		{
			Load();
		}
		_wasOpen = Open;
	}

	private void Load()
	{
		_step = Step.Select;
		_error = null;
		_pdf = null;
		// Exclusions and marks are reset on every open. The date range and the optional details
		// carry over from the previous time the dialog was open.
		_excluded.Clear();
		ClearMarks();
		_runs = Project.Current is { } project
			? ManagementReportBuilder.LoadRuns(project.FullPath)
			: [];
		Refresh();
	}

	/// <summary>The options as they stand.</summary>
	private ManagementReportRequest Request() => new()
	{
		From = _from,
		To = _to,
		Excluded = _excluded,
		IncludeExecutionReports = _includeReports,
		RunName = _runName,
		Details = new ManagementReportDetails(_softwareVersion, _author, _preparedFor, _reference, _remarks),
	};

	/// <summary>Recounts the range from the loaded runs under the current options — cheap enough to run on every change.</summary>
	private void Refresh()
	{
		// The full report is built just to get its row list and each row's Excluded flag. The same
		// builder with the same request is used here, so the list matches exactly what Generate
		// would report.
		_inRange = ManagementReportBuilder.Build(Project.Current?.Name ?? "", _runs, Request()).Runs;
		// The missing count covers only the runs that are counted. Excluding a run therefore
		// lowers the number and can disable the "generate missing" box.
		_missingReports = MissingJobs().Count;
	}

	/// <summary>
	/// The (run folder, test folder) pairs that counted tests but whose reports were never written — the
	/// disconnected tests and the crash orphans. Generating these first makes the report count them too.
	/// </summary>
	private List<(string Run, string Test)> MissingJobs()
	{
		// Rows are matched to loaded runs by folder, and the service is then called with the run's
		// Path. The folder identifies a run; the path locates it.
		var counted = _inRange.Where(r => !r.Excluded).Select(r => r.Folder).ToHashSet(StringComparer.Ordinal);
		return _runs
			.Where(r => counted.Contains(r.Folder))
			.SelectMany(r => Reports.MissingReports(r.Path).Select(test => (r.Path, test)))
			.ToList();
	}

	private string MissingText() => _missingReports switch
	{
		0 => "(none missing)",
		1 => "(1 missing)",
		_ => $"({_missingReports} missing)",
	};

	/// <summary>What the progress view says while it is on screen.</summary>
	private string ProgressText() => _step switch
	{
		Step.WritingReports => $"Writing the missing execution reports — {_reportsDone} of {_reportsTotal}…",
		_ => "Generating the report…",
	};

	/// <summary>The runs that will be reported — those in the range with no decision falling to "exclude".</summary>
	private int CountedRuns() => _inRange.Count(r => !r.Excluded);

	/// <summary>Sets the range to the last <paramref name="days"/> days, ending today.</summary>
	private void SetRange(int days)
	{
		// The range comes from the local clock, so "today" is the user's calendar day and not the
		// UTC one.
		var now = DateTimeOffset.Now;
		_to = new DateOnly(now.Year, now.Month, now.Day);
		// Both ends of the range are counted. For 7 days ending on the 10th, _from is the 10th
		// plus (1 - 7) days, which is the 4th, and the 4th through the 10th make seven days.
		_from = _to.AddDays(1 - days);
	}

	/// <summary>Applies the "last N days" shortcut and re-counts.</summary>
	private void SetLastDays(int days)
	{
		SetRange(days);
		Refresh();
	}

	private void OnFromChanged(ChangeEventArgs e)
	{
		// A half-typed or cleared date fails to parse and is ignored, leaving the previous date in
		// place.
		if (!DateOnly.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var from))
		{
			return;
		}
		_from = from;
		// If the start moves past the end, the end is pulled along with it, so the range is never
		// inverted. Editing the end below does the same in reverse.
		if (_to < _from)
		{
			_to = _from;
		}
		Refresh();
	}

	private void OnToChanged(ChangeEventArgs e)
	{
		if (!DateOnly.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var to))
		{
			return;
		}
		_to = to;
		if (_from > _to)
		{
			_from = _to;
		}
		Refresh();
	}

	/// <summary>
	/// Flips a run's include switch — the run itself, or every run it is marked together with. Marked runs
	/// share the decision, so including one that was left out includes the whole selection too.
	/// </summary>
	private void ToggleExcluded(string folder) =>
		SetExcluded(_marked.Contains(folder) ? _marked : [folder], exclude: !_excluded.Contains(folder));

	/// <summary>Puts every run of the range into the report.</summary>
	private void SelectAll() => SetExcluded(_inRange.Select(r => r.Folder).ToList(), exclude: false);

	/// <summary>Leaves every run of the range out of the report.</summary>
	private void UnselectAll() => SetExcluded(_inRange.Select(r => r.Folder).ToList(), exclude: true);

	/// <summary>Applies an include/exclude decision to a set of runs — one run, or a marked selection.</summary>
	private void SetExcluded(IEnumerable<string> folders, bool exclude)
	{
		foreach (var folder in folders)
		{
			if (exclude)
			{
				_excluded.Add(folder);
			}
			else
			{
				_excluded.Remove(folder);
			}
		}
		Refresh();
	}

	/// <summary>Includes every marked run in the report.</summary>
	private void IncludeMarked() => SetExcluded(_marked, false);

	/// <summary>Leaves every marked run out of the report.</summary>
	private void ExcludeMarked() => SetExcluded(_marked, true);

	/// <summary>Drops every mark and the range anchor.</summary>
	private void ClearMarks()
	{
		_marked.Clear();
		_anchor = null;
	}

	/// <summary>
	/// A left click toggles just this run; Cmd/Ctrl-click adds or removes it from the marked runs; Shift-click
	/// marks every run of the visible range between the anchor and here, kept in that order. A decision then
	/// goes to every marked run — mark two rows, tick either checkbox, and both are included or left out.
	/// </summary>
	private void OnRowClick(string folder, MouseEventArgs e)
	{
		// Shift-click without an anchor falls through to the plain or Ctrl/Cmd handling below, and
		// that click becomes the anchor. A range click keeps the old anchor, so repeated
		// Shift-clicks all pivot on the same row.
		if (e.ShiftKey && _anchor is { } anchor)
		{
			MarkRange(anchor, folder);
			return;
		}
		if (e.MetaKey || e.CtrlKey)
		{
			// Remove returns false when the run was not marked, and then it is added. This one
			// call therefore toggles the mark.
			if (!_marked.Remove(folder))
			{
				_marked.Add(folder);
			}
			_anchor = folder;
			return;
		}
		// A plain click clears the marks before toggling. ToggleExcluded then sees an unmarked run
		// and flips only this one.
		ClearMarks();
		_anchor = folder;
		ToggleExcluded(folder);
	}

	/// <summary>
	/// Replaces the marks with every run of the visible range between two — in the range's own order,
	/// whichever of the two comes first in it, so shift-clicking backwards marks exactly what it spans.
	/// Either end gone from the range leaves the marks as they are.
	/// </summary>
	private void MarkRange(string from, string to)
	{
		var folders = _inRange.Select(r => r.Folder).ToList();
		// The positions refer to the rows currently listed, which follow the range and the name
		// filter. An anchor that the filter has hidden gives -1.
		var first = folders.IndexOf(from);
		var last = folders.IndexOf(to);
		if (first < 0 || last < 0)
		{
			return;
		}
		_marked.Clear();
		// Suppose the anchor sits at index 5 and the click at index 2. Then GetRange(2, 4) marks
		// the rows at indexes 2, 3, 4 and 5, whichever way the user clicked.
		_marked.UnionWith(folders.GetRange(Math.Min(first, last), Math.Abs(first - last) + 1));
	}

	/// <summary>One run's row — grey when it is left out, primary-tinted while it is marked.</summary>
	private string RowClass(ManagementRunRow run)
	{
		var excluded = run.Excluded ? " text-muted-foreground" : "";
		var marked = _marked.Contains(run.Folder) ? " bg-primary/10" : " hover:bg-muted/50";
		return $"flex items-center gap-2 px-3 py-1.5 text-sm cursor-pointer{excluded}{marked}";
	}

	/// <summary>
	/// Switching the bundling on or off does not recount anything. It only changes what Generate
	/// does and whether the box below can be used.
	/// </summary>
	private void ToggleReports()
	{
		_includeReports = !_includeReports;
	}

	private void ToggleWriteMissing()
	{
		_writeMissing = !_writeMissing;
	}

	/// <summary>A text field's value — null when it was cleared, so a wiped field is no detail at all.</summary>
	private static string? Given(ChangeEventArgs e)
	{
		// Surrounding spaces are trimmed, and an input that is empty or only spaces becomes null.
		// That way a cleared field adds no detail to the report.
		var trimmed = e.Value?.ToString()?.Trim();
		return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
	}

	private void OnSoftwareVersionChanged(ChangeEventArgs e) => _softwareVersion = Given(e);

	private void OnAuthorChanged(ChangeEventArgs e) => _author = Given(e);

	private void OnPreparedForChanged(ChangeEventArgs e) => _preparedFor = Given(e);

	private void OnReferenceChanged(ChangeEventArgs e) => _reference = Given(e);

	/// <summary>A name to filter the run list by — the runs shown and the counted total follow the keystrokes.</summary>
	private void OnRunNameInput(ChangeEventArgs e)
	{
		// The filter reacts to every keystroke, unlike the detail fields, which update only on
		// change.
		_runName = Given(e);
		Refresh();
	}

	private void OnRemarksChanged(ChangeEventArgs e) => _remarks = Given(e);

	/// <summary>
	/// Writes the reports the runs in range are missing — the ones whose tests never reported (a disconnect)
	/// and the interrupted runs a crash cut short — all at once, counting each one as it lands so the progress
	/// follows along, then reloads the runs.
	/// </summary>
	private async Task WriteMissingReportsAsync()
	{
		if (Project.Current is not { } project)
		{
			return;
		}
		var jobs = MissingJobs();
		_step = Step.WritingReports;
		_reportsTotal = jobs.Count;
		_reportsDone = 0;
		// Every missing report is started at once rather than one after another. Each job bumps
		// the shared counter with Interlocked because several continuations can finish side by
		// side, and it asks for a render through InvokeAsync so the "n of total" text moves as
		// each report lands.
		await Task.WhenAll(jobs.Select(async job =>
		{
			await Reports.GenerateAsync(project.FullPath, job.Run, job.Test);
			Interlocked.Increment(ref _reportsDone);
			await InvokeAsync(StateHasChanged);
		}));
		// The runs are read again from disk after writing, so the newly written reports count when
		// GenerateAsync builds the report right after.
		_runs = ManagementReportBuilder.LoadRuns(project.FullPath);
	}

	/// <summary>
	/// Builds the report from the runs currently included and renders it to the PDF the result page exports.
	/// </summary>
	private async Task GenerateAsync()
	{
		_error = null;
		try
		{
			// Reports are written only when both boxes are ticked and something is actually
			// missing. With zero missing, the writing step and its progress view are skipped
			// entirely.
			if (_includeReports && _writeMissing && _missingReports > 0)
			{
				await WriteMissingReportsAsync();
			}
			// The step switches to Generating and a render is forced before the build starts.
			// Otherwise the spinner would not show until the awaited PDF rendering yields.
			_step = Step.Generating;
			await InvokeAsync(StateHasChanged);
			// The request and the run list are read once into locals. The built report, the PDF
			// and the later JUnit export then all come from the same snapshot, even if the fields
			// change meanwhile.
			var request = Request();
			var runs = _runs;
			var report = ManagementReportBuilder.Build(Project.Current?.Name ?? "", runs, request);
			_pdf = await Exporter.RenderManagementPdfAsync(report, request, runs);
			_report = report;
			_step = Step.Ready;
		}
		catch (Exception e) when (Boundary.Tolerates(e))
		{
			_error = $"The report could not be generated: {e.Message}";
			// Going back to Select keeps every choice and exclusion, so the user can retry
			// straight away.
			_step = Step.Select;
		}
	}

	/// <summary>The outcome of the generated report, for the result page.</summary>
	private string ReadySummary()
	{
		if (_report is not { } report)
		{
			return "";
		}
		// A null pass rate means no test was executed, and it is shown in words instead of as a
		// percentage.
		var passRate = report.Totals.PassRate is { } percent ? $"{percent}% passed" : "nothing executed";
		return $"{report.CountedRuns().Count()} runs · {report.Totals.Executed} tests executed · {passRate}";
	}

	/// <summary>The report's name without an extension — what an export's save dialog suggests.</summary>
	private string BaseName() => _report is not { } report
		? "management_report"
		: $"{report.Project}_management_{report.From:yyyy-MM-dd}_{report.To:yyyy-MM-dd}";

	/// <summary>Lets the user keep the PDF the report was generated as.</summary>
	private Task DownloadPdfAsync() => SaveAsync(ReportExportFormat.Pdf, _pdf);

	/// <summary>Exports the report's input data — the dataset its numbers were computed from — as JSON.</summary>
	private Task DownloadJsonAsync() =>
		SaveAsync(ReportExportFormat.Json, _report == null ? null : Encoding.UTF8.GetBytes(_report.ToJson()));

	/// <summary>Exports the report as JUnit XML.</summary>
	private Task DownloadJUnitAsync() => SaveAsync(
		ReportExportFormat.JUnit,
		_report == null ? null : Encoding.UTF8.GetBytes(ReportJUnit.Management(_report, _runs)));

	private async Task SaveAsync(ReportExportFormat format, byte[]? bytes)
	{
		// Nothing is saved before a report exists. A format whose bytes are null returns quietly.
		if (bytes is null)
		{
			return;
		}
		try
		{
			// A null path means nothing was saved, for instance when the save was cancelled, so no
			// toast is shown.
			if ((await Exporter.SaveAsync(BaseName(), format, bytes)).Path is { } path)
			{
				Toast.Success($"Saved to {path}", "Report saved");
			}
		}
		catch (Exception e) when (Boundary.Tolerates(e))
		{
			Toast.Error(e.Message, "Couldn't save the report");
		}
	}

	/// <summary>Opens the already generated PDF in the platform's own viewer, without asking where to put it.</summary>
	private async Task OpenPdfAsync()
	{
		if (_pdf is null)
		{
			return;
		}
		try
		{
			await Exporter.OpenAsync(BaseName(), ReportExportFormat.Pdf, _pdf);
		}
		catch (Exception e) when (Boundary.Tolerates(e))
		{
			Toast.Error(e.Message, "Couldn't open the report");
		}
	}

	/// <summary>
	/// Going back keeps the generated report and PDF. They are replaced only by the next Generate
	/// or cleared when the dialog is opened again.
	/// </summary>
	private void BackToSelection() => _step = Step.Select;

	/// <summary>Where the dialog is in its work.</summary>
	private enum Step
	{
		/// <summary>Choosing the runs to include and the details.</summary>
		Select,

		/// <summary>Writing the execution reports the selected runs are missing.</summary>
		WritingReports,

		/// <summary>Building and rendering the report.</summary>
		Generating,

		/// <summary>The finished report, shown with its export actions.</summary>
		Ready,
	}
}
