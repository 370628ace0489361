using System.Globalization;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Project = BridaVan.TestCenter.Domain.Project;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The management report as a two-step wizard over the current project's runs: first the runs
/// that count within a date range, then the report's details. The finished report is offered as
/// PDF, JSON or JUnit XML.
/// </summary>
public class ManagementReportEditor : ComponentBase
{
    /// <summary>The days the date-range presets cover.</summary>
    private static readonly int[] RangePresets = [ 7, 30, 90 ];

    /// <summary>The range open when the report is started.</summary>
    private const int DefaultRangeDays = 30;

    private enum Step { Select, Details, WritingReports, Generating, Ready }

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ExecutionReportService Reports { get; set; } = null!;
    [Inject] private ReportExportService Exporter { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    [Parameter]
    public EventCallback OnClose { get; set; }

    private readonly LoopHandlers _loop = new();
    private readonly HashSet<string> _excluded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _marked = new(StringComparer.Ordinal);
    private IReadOnlyList<ManagementRunRecord> _runs = [];
    private IReadOnlyList<ManagementRunRow> _inRange = [];

    private Step _step;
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
    private string? _anchor;

    // The generated report is held so it can be downloaded in every format.
    private ManagementReport? _report;
    private byte[]? _pdf;

    protected override void OnInitialized()
    {
        SetRange(DefaultRangeDays);
        Load();
    }

    /// <summary>
    /// While writing or generating, the advance is disabled and the × does nothing.
    /// </summary>
    private bool Busy => _step is Step.WritingReports or Step.Generating;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var active = Project.Current;

        // With no open project the page renders nothing.
        if(active is not null)
        {
            __builder.OpenComponent<FullPageEditor>(0);
            __builder.AddComponentParameter(1, "Parent", "Runs");
            __builder.AddComponentParameter(2, "Title", "Management report");
            __builder.AddComponentParameter(3, "Description", StepDescription(active.Name));
            __builder.AddComponentParameter(4, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(NextAsync));
            __builder.AddComponentParameter(5, "OnCancel", EventCallback.Factory.Create(this, CancelAsync));
            __builder.AddComponentParameter(6, "SaveText", SaveText());
            __builder.AddComponentParameter(7, "SavingText", SavingText());
            __builder.AddComponentParameter(8, "CanSave", CanAdvance());
            __builder.AddComponentParameter(9, "FooterNote", (RenderFragment)RenderFooterNote);
            __builder.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderContent);
            __builder.CloseComponent();
        }
    }

    // ---- Rendering ----------------------------------------------------------------------

    /// <summary>The way back, beside the page's buttons.</summary>
    private void RenderFooterNote(RenderTreeBuilder builder)
    {
        if(_step == Step.Details)
        {
            AddButton(builder, 0, ButtonVariant.Ghost, Click(BackToSelection), Text("Back to runs"));
        }
        else if(_step == Step.Ready)
        {
            AddButton(builder, 1, ButtonVariant.Ghost, Click(BackToSelection), Text("Change selection"));
        }
    }

    /// <summary>The error, if any, then the content of the current step.</summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        if(_error is not null)
        {
            builder.OpenComponent<BbAlert>(0);
            builder.AddComponentParameter(1, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(2, "Class", "mb-4");
            builder.AddComponentParameter(3, "ChildContent", AlertContent("The report could not be generated", _error));
            builder.CloseComponent();
        }

        switch(_step)
        {
            case Step.WritingReports:
                builder.AddContent(4, (RenderFragment)RenderProgress);
                break;

            case Step.Generating:
                builder.AddContent(5, (RenderFragment)RenderProgress);
                break;

            case Step.Ready:
                builder.AddContent(6, (RenderFragment)RenderReady);
                break;

            case Step.Details:
                builder.AddContent(7, (RenderFragment)RenderDetails);
                break;

            default:
                builder.AddContent(8, (RenderFragment)RenderSelection);
                break;
        }
    }

    /// <summary>A progress bar while writing the missing reports, a spinner while generating.</summary>
    private void RenderProgress(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "py-12 flex flex-col items-center gap-3 text-sm text-muted-foreground");
        builder.AddAttribute(2, "role", "status");

        if(_step == Step.WritingReports)
        {
            builder.OpenComponent<BbProgress>(3);
            builder.AddComponentParameter(4, "Value", (double)_reportsDone);
            // The max is at least one so an empty job list never gives a zero-width scale.
            builder.AddComponentParameter(5, "Max", (double)Math.Max(1, _reportsTotal));
            builder.AddComponentParameter(6, "Class", "w-64");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<BbSpinner>(7);
            builder.CloseComponent();
        }

        builder.OpenElement(8, "div");
        builder.AddContent(9, ProgressText());
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderReady(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", AlertVariant.Default);
        builder.AddComponentParameter(2, "ChildContent", AlertContent("The report is ready.", ReadySummary()));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mt-4 flex flex-wrap items-center gap-2");
        AddButton(builder, 5, ButtonVariant.Primary, Click(DownloadPdfAsync), IconText("download", "Download PDF"));

        if(Exporter.CanOpen)
        {
            AddButton(builder, 6, ButtonVariant.Secondary, Click(OpenPdfAsync), IconText("external-link", "Open"));
        }

        AddButton(builder, 7, ButtonVariant.Ghost, Click(DownloadJsonAsync), IconText("braces", "Download JSON"));
        AddButton(builder, 8, ButtonVariant.Ghost, Click(DownloadJUnitAsync), IconText("file-code", "Download JUnit XML"));
        builder.CloseElement();
    }

    private void RenderDetails(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-4 max-w-2xl");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "text-sm text-muted-foreground");
        builder.AddContent(4, CountedRuns());
        builder.AddContent(5, " runs count. Everything below is optional; the report is complete without it.");
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "grid grid-cols-1 lg:grid-cols-2 gap-3");
        AddInputField(builder, 8, "Software version", "e.g. 4.2.1", _softwareVersion, OnSoftwareVersionChanged);
        AddInputField(builder, 9, "Author", null, _author, OnAuthorChanged);
        AddInputField(builder, 10, "Prepared for", "e.g. a customer or team", _preparedFor, OnPreparedForChanged);
        AddInputField(builder, 11, "Reference", "e.g. QA-2026-041", _reference, OnReferenceChanged);
        builder.CloseElement();

        builder.OpenComponent<BbField>(12);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(field =>
        {
            AddLabel(field, 0, "Remarks");
            field.OpenComponent<BbTextarea>(1);
            field.AddComponentParameter(2, "AriaLabel", "Remarks");
            field.AddComponentParameter(3, "Placeholder", "Shown in the report's overview");
            field.AddComponentParameter(4, "Value", _remarks);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, OnRemarksChanged));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "space-y-2");
        AddCheckboxField(builder, 16, "report-bundle", "Bundle the execution reports", null,
                         _includeReports, null, SetReports, null);
        // The option is disabled unless bundling is on and something is missing, since only then
        // does it take effect.
        AddCheckboxField(builder, 17, "report-write-missing", "Generate missing execution reports first", "pl-6",
                         _writeMissing, !_includeReports || _missingReports == 0, SetWriteMissing, MissingText());
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderSelection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-4");

        builder.OpenComponent<BbField>(2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderDateRange);
        builder.CloseComponent();

        builder.OpenComponent<BbField>(4);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(field =>
        {
            AddLabel(field, 0, "Run name");
            field.OpenComponent<BbInput>(1);
            field.AddComponentParameter(2, "Type", InputType.Search);
            field.AddComponentParameter(3, "AriaLabel", "Filter runs by name");
            field.AddComponentParameter(4, "Placeholder", "Filter runs by name, e.g. Nightly");
            field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(6, "Value", _runName);
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, OnRunNameInput));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "space-y-1");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex items-center gap-2");
        builder.AddMarkupContent(10, "<span class=\"text-sm font-medium\">Runs</span>");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "text-xs text-muted-foreground");
        builder.AddContent(13, $"{CountedRuns()} of {_inRange.Count} included");
        builder.CloseElement();

        if(_inRange.Count > 0)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "ml-auto flex items-center gap-1");
            AddButton(builder, 16, ButtonVariant.Ghost, Click(SelectAll), Text("Select all"), small: true);
            AddButton(builder, 17, ButtonVariant.Ghost, Click(UnselectAll), Text("Unselect all"), small: true);
            builder.CloseElement();
        }

        builder.CloseElement();

        if(_marked.Count > 0)
        {
            builder.OpenComponent<GroupHeading>(18);
            builder.AddComponentParameter(19, "Text", $"{_marked.Count} marked");
            builder.AddComponentParameter(20, "role", "status");
            builder.AddComponentParameter(21, "Actions", (RenderFragment)(actions =>
            {
                AddButton(actions, 0, ButtonVariant.Ghost, Click(IncludeMarked), Text("Include"), small: true);
                AddButton(actions, 1, ButtonVariant.Ghost, Click(ExcludeMarked), Text("Exclude"), small: true);
                AddButton(actions, 2, ButtonVariant.Ghost, Click(ClearMarks), Text("Clear"), small: true);
            }));
            builder.CloseComponent();
        }

        if(_inRange.Count == 0)
        {
            builder.OpenComponent<BbEmpty>(22);
            builder.AddComponentParameter(23, "Title", "No runs in this range.");
            builder.AddComponentParameter(24, "Description", "Widen the date range or clear the name filter.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "flex flex-col select-none");
            builder.AddAttribute(27, "role", "listbox");
            builder.AddAttribute(28, "aria-multiselectable", "true");
            builder.AddAttribute(29, "aria-label", "Runs");

            foreach(var run in _inRange)
            {
                AddRunRow(builder, 30, run);
            }

            builder.CloseElement();
            builder.AddMarkupContent(31, "<div class=\"text-xs text-muted-foreground\">Cmd- or Ctrl-click marks several runs, "
                                         + "Shift-click a range; a checkbox then applies to every marked run.</div>");
        }

        builder.OpenComponent<EditorFieldError>(32);
        builder.AddComponentParameter(33, "Field", "runs");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDateRange(RenderTreeBuilder builder)
    {
        AddLabel(builder, 0, "Date range");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "flex flex-wrap items-center gap-2");
        AddDateInput(builder, 3, "From", _from, OnFromChanged);
        builder.AddMarkupContent(4, "<span class=\"text-xs text-muted-foreground\">to</span>");
        AddDateInput(builder, 5, "To", _to, OnToChanged);

        foreach(var days in RangePresets)
        {
            AddButton(builder, 6, ButtonVariant.Ghost,
                      EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<int>(days, SetLastDays)),
                      text =>
                      {
                          // The preset's own days are captured per iteration, so each button sets
                          // its own range.
                          text.AddContent(0, days);
                          text.AddContent(1, " days");
                      },
                      small: true);
        }

        builder.CloseElement();
    }

    /// <summary>One run of the range: its mark, its inclusion checkbox, start, device and outcome.</summary>
    private void AddRunRow(RenderTreeBuilder builder, int sequence, ManagementRunRow run)
    {
        var marked = _marked.Contains(run.Folder);

        builder.OpenRegion(sequence);
        builder.OpenComponent<NavRow>(0);
        builder.AddComponentParameter(1, "Label", run.Title);
        builder.AddComponentParameter(2, "Active", marked);
        builder.AddComponentParameter(3, "Muted", run.Excluded);
        builder.AddComponentParameter(4, "role", "option");
        builder.AddComponentParameter(5, "aria-selected", marked ? "true" : "false");
        // The loop handler binds this row's folder, so each row's click is tied to its own run
        // rather than the last one the loop saw.
        builder.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string, MouseEventArgs>(run.Folder, OnRowClick)));
        builder.AddComponentParameter(7, "Leading", (RenderFragment)(leading =>
        {
            leading.OpenElement(0, "span");
            leading.AddAttribute(1, "class", "shrink-0 inline-flex");
            // The checkbox sits inside the clickable row; stopping propagation keeps a click on it
            // from also running the row's click handler and toggling twice.
            leading.AddEventStopPropagationAttribute(2, "onclick", true);
            leading.OpenComponent<BbCheckbox>(3);
            leading.AddComponentParameter(4, "AriaLabel", "Include " + run.Title);
            leading.AddComponentParameter(5, "Checked", !run.Excluded);
            leading.AddComponentParameter(6, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, _loop.For<string, bool>(run.Folder, OnIncludedChanged)));
            leading.CloseComponent();
            leading.CloseElement();

            leading.OpenElement(7, "span");
            leading.AddAttribute(8, "class", "ml-2 tabular-nums text-xs");
            // Start times are shown in local time with a fixed pattern, so the list sorts and
            // reads the same under any culture.
            leading.AddContent(9, run.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            leading.CloseElement();
        }));
        builder.AddComponentParameter(10, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenElement(0, "span");
            trailing.AddContent(1, run.Device ?? "");
            trailing.CloseElement();

            trailing.OpenElement(2, "span");
            trailing.AddAttribute(3, "class", "tabular-nums");
            trailing.AddContent(4, $"{run.Counts.Passed}/{run.Counts.Decided}");
            trailing.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddInputField(RenderTreeBuilder builder, int sequence, string label, string? placeholder,
                               string? value, Action<string> changed)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(field =>
        {
            AddLabel(field, 0, label);
            field.OpenComponent<BbInput>(1);
            field.AddComponentParameter(2, "AriaLabel", label);

            if(placeholder is not null)
            {
                field.AddComponentParameter(3, "Placeholder", placeholder);
            }

            field.AddComponentParameter(4, "Value", value);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddCheckboxField(RenderTreeBuilder builder, int sequence, string id, string label, string? fieldClass,
                                  bool isChecked, bool? disabled, Action<bool> changed, string? note)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "Orientation", FieldOrientation.Horizontal);

        if(fieldClass is not null)
        {
            builder.AddComponentParameter(2, "Class", fieldClass);
        }

        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbCheckbox>(0);
            field.AddComponentParameter(1, "Id", id);
            field.AddComponentParameter(2, "AriaLabel", label);
            field.AddComponentParameter(3, "Checked", isChecked);

            if(disabled is { } off)
            {
                field.AddComponentParameter(4, "Disabled", off);
            }

            field.AddComponentParameter(5, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
            field.CloseComponent();

            field.OpenComponent<BbFieldLabel>(6);
            field.AddComponentParameter(7, "For", id);
            field.AddComponentParameter(8, "Class", "font-normal");
            field.AddComponentParameter(9, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, label);

                if(note is not null)
                {
                    text.AddContent(1, " ");
                    text.OpenElement(2, "span");
                    text.AddAttribute(3, "class", "text-xs text-muted-foreground");
                    text.AddContent(4, note);
                    text.CloseElement();
                }
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddDateInput(RenderTreeBuilder builder, int sequence, string label, DateOnly value, Action<string> changed)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbInput>(0);
        builder.AddComponentParameter(1, "Type", InputType.Date);
        builder.AddComponentParameter(2, "AriaLabel", label);
        builder.AddComponentParameter(3, "Class", "w-40");
        builder.AddComponentParameter(4, "Value", value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbFieldLabel>(0);
        builder.AddComponentParameter(1, "ChildContent", Text(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddButton(RenderTreeBuilder builder, int sequence, ButtonVariant variant,
                                  EventCallback<MouseEventArgs> onClick, RenderFragment content, bool small = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);

        if(small)
        {
            builder.AddComponentParameter(2, "Size", ButtonSize.Small);
        }

        builder.AddComponentParameter(3, "OnClick", onClick);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    private static RenderFragment IconText(string icon, string text) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", icon);
        builder.AddComponentParameter(2, "Size", 14);
        builder.AddComponentParameter(3, "Class", "mr-1.5");
        builder.CloseComponent();
        builder.AddContent(4, text);
    };

    private static RenderFragment AlertContent(string title, string description) => builder =>
    {
        builder.OpenComponent<BbAlertTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Text(title));
        builder.CloseComponent();
        builder.OpenComponent<BbAlertDescription>(2);
        builder.AddComponentParameter(3, "ChildContent", Text(description));
        builder.CloseComponent();
    };

    /// <summary>
    /// The line under the title — which step of the two this is and what it is about.
    /// </summary>
    private string StepDescription(string project) => _step == Step.Select
        ? $"Step 1 of 2 · pick the runs of {project} that count."
        : $"Step 2 of 2 · the details of the report over {CountedRuns()} runs of {project}.";

    /// <summary>The caption of the advance button, per step.</summary>
    private string SaveText() => _step switch
    {
        Step.Select => "Next",
        // Done dismisses the page.
        Step.Ready => "Done",
        _ => "Generate"
    };

    private string SavingText() => _step == Step.Select ? "Reading…" : "Generating…";

    private bool CanAdvance() => _step switch
    {
        Step.Select => CountedRuns() > 0,
        Step.Details or Step.Ready => true,
        _ => false
    };

    // ---- The page's save contract -------------------------------------------------------

    /// <summary>
    /// The page's button: step one advances to the details, step two generates — and on the ready
    /// step it closes the page.
    /// </summary>
    private async Task<IReadOnlyList<EditorError>> NextAsync()
    {
        switch(_step)
        {
            case Step.Select:
                if(CountedRuns() == 0)
                {
                    // The error is keyed "runs", the same field the selection's EditorFieldError
                    // shows.
                    return [ new(null, "runs", "Include at least one run.") ];
                }

                _step = Step.Details;
                break;

            case Step.Ready:
                // Done closes the page and returns before StateHasChanged, since the page is going
                // away.
                await OnClose.InvokeAsync();
                return [];

            default:
                // Both the details step and any other step land here; the busy steps can't, since
                // CanAdvance is false for them.
                await GenerateAsync();
                break;
        }

        StateHasChanged();
        return [];
    }

    /// <summary>The page's ×. Closing while writing or generating is ignored.</summary>
    private Task CancelAsync() => Busy ? Task.CompletedTask : OnClose.InvokeAsync();

    // ---- Step 1: selection --------------------------------------------------------------

    /// <summary>Reads the project's runs and starts over with the selection.</summary>
    private void Load()
    {
        _step = Step.Select;
        _error = null;
        _pdf = null;
        // Exclusions and marks are keyed by folder and would not carry across a reload, so they
        // start empty.
        _excluded.Clear();
        // Clearing the marks also drops the Shift-click anchor.
        ClearMarks();
        _runs = Project.Current is { } active
            ? ManagementReportBuilder.LoadRuns(active.FullPath)
            : [];
        Refresh();
    }

    /// <summary>The report's request from the current range, name, exclusions and details.</summary>
    private ManagementReportRequest Request() => new()
    {
        From = _from,
        To = _to,
        Excluded = _excluded,
        IncludeExecutionReports = _includeReports,
        RunName = _runName,
        Details = new ManagementReportDetails(_softwareVersion, _author, _preparedFor, _reference, _remarks)
    };

    /// <summary>Recomputes the selection and the counts from the current range, name and exclusions.</summary>
    private void Refresh()
    {
        // The rows come from the same builder as the report, so the list, the counts and the
        // generated report always agree on which runs are in range and which count.
        _inRange = ManagementReportBuilder.Build(Project.Current?.Name ?? "", _runs, Request()).Runs;
        // The missing count is cached here because the render path reads it on every redraw;
        // MissingJobs asks the report service about every counted run.
        _missingReports = MissingJobs().Count;
    }

    /// <summary>The jobs without a written report, among the runs that count.</summary>
    private List<(string Folder, string TestCaseId)> MissingJobs()
    {
        // The runs that count are the rows of the selection — the same the report is built from.
        var counted = _inRange.Where(r => !r.Excluded).Select(r => r.Folder)
                              .ToHashSet(StringComparer.Ordinal);

        // The pair carries the run's path, which GenerateAsync receives as its folder argument.
        return _runs.Where(r => counted.Contains(r.Folder))
                    .SelectMany(r => Reports.MissingReports(r.Path).Select(test => (r.Path, test)))
                    .ToList();
    }

    /// <summary>The count beside the checkbox that writes the missing reports.</summary>
    private string MissingText() => _missingReports switch
    {
        0 => "(none missing)",
        1 => "(1 missing)",
        _ => $"({_missingReports} missing)"
    };

    // ---- Steps 1→2: details, then writing and generating --------------------------------

    /// <summary>
    /// Writes the execution reports the bundling needs but no run folder holds yet, then builds
    /// the report from the selection and renders its PDF through the <see cref="ReportExportService"/>.
    /// </summary>
    private async Task GenerateAsync()
    {
        _error = null;

        try
        {
            // All three must hold: bundling is on, the user asked for the missing reports, and at
            // least one is missing; otherwise the page goes straight to generating.
            if(_includeReports && _writeMissing && _missingReports > 0)
            {
                await WriteMissingReportsAsync();
            }

            _step = Step.Generating;
            // The step is shown before the slower building and rendering, so the spinner appears
            // while they run.
            await InvokeAsync(StateHasChanged);

            var request = Request();
            // The runs are captured once so the report, its PDF and the same list all come from
            // one read, even if the runs are reloaded later.
            var runs = _runs;
            var report = ManagementReportBuilder.Build(Project.Current?.Name ?? "", runs, request);
            var pdf = await Exporter.RenderManagementPdfAsync(report, request, runs);

            // The PDF and report are kept only after both succeed, so a failure leaves no
            // half-finished result to download.
            _pdf = pdf;
            _report = report;
            _step = Step.Ready;
        }
        catch(Exception exception) when(Boundary.Tolerates(exception))
        {
            // The message shows in the alert above the details, and the page returns to step two
            // so the user can retry or change the details.
            _error = exception.Message;
            _step = Step.Details;
        }
    }

    /// <summary>
    /// Writes, in parallel, the execution report every counted run is missing, and reloads the
    /// runs so the report's totals include the new outcomes.
    /// </summary>
    private async Task WriteMissingReportsAsync()
    {
        if(Project.Current is not { } project)
        {
            return;
        }

        // The jobs are read again here rather than taken from the cached count, so they follow the
        // selection as it stands when Generate is pressed.
        var missing = MissingJobs();

        _step = Step.WritingReports;
        _reportsTotal = missing.Count;
        _reportsDone = 0;

        // The jobs run concurrently, so the done count is bumped with Interlocked and each redraw
        // is marshalled through InvokeAsync; the bar's total was fixed before the first job
        // started.
        await Task.WhenAll(missing.Select(async job =>
        {
            await Reports.GenerateAsync(project.FullPath, job.Folder, job.TestCaseId);
            Interlocked.Increment(ref _reportsDone);
            await InvokeAsync(StateHasChanged);
        }));

        // Reloading after the writes is what lets the report's totals include the outcomes the new
        // reports recorded; building from the old list would leave them out.
        _runs = ManagementReportBuilder.LoadRuns(project.FullPath);
    }

    /// <summary>The status text while the reports are written or the report is generated.</summary>
    private string ProgressText() => _step == Step.WritingReports
        ? $"Writing the missing execution reports — {_reportsDone} of {_reportsTotal}…"
        : "Generating the report…";

    // ---- The report about the selection -------------------------------------------------

    private int CountedRuns() => _inRange.Count(r => !r.Excluded);

    /// <summary>Sets the date range to the last <paramref name="days"/> days, today included.</summary>
    private void SetRange(int days)
    {
        // Local time, so "today" is the user's calendar day.
        var now = DateTimeOffset.Now;
        _to = new(now.Year, now.Month, now.Day);
        // For 30 days ending on the 15th, the range starts on the 16th of the month before, today
        // included as its last day.
        _from = _to.AddDays(1 - days);
    }

    private void SetLastDays(int days)
    {
        SetRange(days);
        Refresh();
    }

    private void OnFromChanged(string value)
    {
        // Text that doesn't parse, such as a cleared date field, is ignored and the previous date
        // stays.
        if(DateOnly.TryParse(value, CultureInfo.InvariantCulture, out var from))
        {
            _from = from;

            // A start after the end pulls the end along, so the range is never inverted.
            if(_to < _from)
            {
                _to = _from;
            }

            Refresh();
        }
    }

    private void OnToChanged(string value)
    {
        if(DateOnly.TryParse(value, CultureInfo.InvariantCulture, out var to))
        {
            _to = to;

            // An end before the start pulls the start back, keeping the range at least one day
            // long.
            if(_from > _to)
            {
                _from = _to;
            }

            Refresh();
        }
    }

    // ---- Selection ----------------------------------------------------------------------

    /// <summary>
    /// Toggles whether a run counts: over the marked runs when it is one of them, over this run
    /// alone otherwise.
    /// </summary>
    private void ToggleExcluded(string folder)
    {
        // The new state follows the clicked run, so in a mixed marked set a click on an included
        // run excludes every marked run, and one on an excluded run includes them all.
        var exclude = !_excluded.Contains(folder);

        // A run outside the marks is toggled alone, so a click on an unmarked row never touches
        // the marked runs.
        SetExcluded(_marked.Contains(folder) ? _marked : [ folder ], exclude);
    }

    /// <summary>The row checkbox: toggles only when its new state differs from the run's.</summary>
    private void OnIncludedChanged(string folder, bool included)
    {
        // The checkbox reports its new state; when it already matches the run, nothing is toggled,
        // so a repeated event can't flip the run back.
        if(included == !_excluded.Contains(folder))
        {
            return;
        }

        ToggleExcluded(folder);
    }

    private void SetExcluded(IEnumerable<string> folders, bool exclude)
    {
        foreach(var folder in folders)
        {
            if(exclude)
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

    /// <summary>Include every run of the range.</summary>
    private void SelectAll() => SetExcluded(_inRange.Select(r => r.Folder).ToList(), exclude: false);

    /// <summary>Exclude every run of the range.</summary>
    private void UnselectAll() => SetExcluded(_inRange.Select(r => r.Folder).ToList(), exclude: true);

    private void IncludeMarked() => SetExcluded(_marked, exclude: false);

    private void ExcludeMarked() => SetExcluded(_marked, exclude: true);

    private void ClearMarks()
    {
        _marked.Clear();
        _anchor = null;
    }

    /// <summary>
    /// A row at a time: a plain click clears the marks and toggles this run, Cmd-/Ctrl-click marks
    /// the runs one at a time, Shift-click marks the range from the last touched row to this one.
    /// </summary>
    private void OnRowClick(string folder, MouseEventArgs e)
    {
        // Shift-click needs an anchor; with none yet it falls through and acts as a plain click
        // that sets one.
        if(e.ShiftKey && _anchor is { } anchor)
        {
            MarkRange(anchor, folder);
            // A range click leaves the anchor where it was, so repeated Shift-clicks all reach
            // from the same row.
            return;
        }

        if(e.MetaKey || e.CtrlKey)
        {
            // Remove returns false when the folder wasn't marked, so this one branch both unmarks
            // and marks.
            if(!_marked.Remove(folder))
            {
                _marked.Add(folder);
            }

            // Cmd-/Ctrl-click moves the anchor so a following Shift-click ranges from this row.
            _anchor = folder;
            return;
        }

        // A plain click starts anew from this row.
        ClearMarks();
        _anchor = folder;
        ToggleExcluded(folder);
    }

    /// <summary>The rows between two folders, the ends included, replace the marked set.</summary>
    private void MarkRange(string from, string to)
    {
        // Row order is the list's display order, so the range matches what the user sees between
        // the two rows.
        var rows = _inRange.Select(r => r.Folder).ToList();
        var a = rows.IndexOf(from);
        var b = rows.IndexOf(to);

        // Either end may have left the list after a range or name change; the marks then stay as
        // they are.
        if(a < 0 || b < 0)
        {
            return;
        }

        _marked.Clear();
        // With the anchor at index 5 and the click at 2, rows 2 to 5 are marked: start 2, count 4.
        _marked.UnionWith(rows.GetRange(Math.Min(a, b), Math.Abs(a - b) + 1));
    }

    // ---- Details ------------------------------------------------------------------------

    private void SetReports(bool include)
    {
        _includeReports = include;
    }

    private void SetWriteMissing(bool write)
    {
        _writeMissing = write;
    }

    private static string? Given(string? value)
    {
        // Blank input becomes null and the rest is trimmed, so an empty field reads as unset in
        // the report.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void OnSoftwareVersionChanged(string value)
    {
        _softwareVersion = Given(value);
    }

    private void OnAuthorChanged(string value)
    {
        _author = Given(value);
    }

    private void OnPreparedForChanged(string value)
    {
        _preparedFor = Given(value);
    }

    private void OnReferenceChanged(string value)
    {
        _reference = Given(value);
    }

    private void OnRunNameInput(string value)
    {
        // The name filter changes which rows are in range, so the selection is refreshed; the
        // other details don't affect it.
        _runName = Given(value);
        Refresh();
    }

    private void OnRemarksChanged(string value)
    {
        _remarks = Given(value);
    }

    // ---- Ready: save --------------------------------------------------------------------

    /// <summary>The one-line summary of the generated report.</summary>
    private string ReadySummary()
    {
        if(_report is null)
        {
            return "";
        }

        var totals = _report.Totals;
        // A null pass rate means no test passed or failed, so the summary says so instead of
        // showing a percentage.
        var passed = totals.PassRate is { } rate ? $"{rate}% passed" : "nothing passed or failed";
        var conclusive = totals.Total > 0 ? " · conclusive " + TestOutcomes.ConclusiveText(totals) : "";

        // The count comes from the report itself, so it matches what was generated even if the
        // selection changes later.
        return $"{_report.CountedRuns().Count()} runs · {totals.Total} tests · {passed}{conclusive}";
    }

    /// <summary>The name the three formats are offered under.</summary>
    private string BaseName() => _report is not null
        ? $"{_report.Project}_management_{_report.From:yyyy-MM-dd}_{_report.To:yyyy-MM-dd}"
        : "management_report";

    private Task DownloadPdfAsync() => SaveAsync(ReportExportFormat.Pdf, _pdf);

    private Task DownloadJsonAsync() => SaveAsync(ReportExportFormat.Json,
                                                  _report?.ToJson() is { } json
                                                      ? System.Text.Encoding.UTF8.GetBytes(json)
                                                      : null);

    private Task DownloadJUnitAsync() => SaveAsync(ReportExportFormat.JUnit,
                                                   _report is { } report
                                                       ? System.Text.Encoding.UTF8.GetBytes(ReportJUnit.Management(report, _runs))
                                                       : null);

    /// <summary>Saves the report and shows where it was saved.</summary>
    private async Task SaveAsync(ReportExportFormat format, byte[]? bytes)
    {
        // Nothing is saved before a report exists.
        if(bytes is null)
        {
            return;
        }

        try
        {
            var saved = await Exporter.SaveAsync(BaseName(), format, bytes);

            // A null path from the exporter means no file was saved, so no success toast is shown.
            if(saved.Path is not null)
            {
                Toast.Success($"Saved to {saved.Path}", "Report saved");
            }
        }
        catch(Exception exception) when(Boundary.Tolerates(exception))
        {
            Toast.Error(exception.Message, "Couldn't save the report");
        }
    }

    /// <summary>Opens the finished PDF.</summary>
    private async Task OpenPdfAsync()
    {
        if(_pdf is null)
        {
            return;
        }

        try
        {
            await Exporter.OpenAsync(BaseName(), ReportExportFormat.Pdf, _pdf);
        }
        catch(Exception exception) when(Boundary.Tolerates(exception))
        {
            Toast.Error(exception.Message, "Couldn't open the report");
        }
    }

    /// <summary>Back to the selection of the runs.</summary>
    private void BackToSelection()
    {
        // Going back keeps the generated report and PDF; they are replaced only when Generate
        // succeeds again.
        _step = Step.Select;
    }
}
