namespace BridaVan.Operations.Run.Components.Runs;

using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Sidebar rows for a live run: an optional Downloads entry, then one button per test in the order
/// given.
/// </summary>
public class LiveRunRows : ComponentBase
{
    private readonly LoopHandlers _loop = new();

    /// <summary>Tests of the run so far, one row each.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<LiveTestRow> Rows { get; set; } = [];

    /// <summary>The test opened in the right pane (empty → highlight nothing).</summary>
    [Parameter]
    public string? SelectedTestFolder { get; set; }

    /// <summary>True when the right pane currently shows the downloads list.</summary>
    [Parameter]
    public bool ShowingDownloads { get; set; }

    /// <summary>Files the run has downloaded (by filename) up to now — empty hides the entry.</summary>
    [Parameter]
    public IReadOnlyList<string> Downloads { get; set; } = [];

    /// <summary>Text shown while no test has reported yet.</summary>
    [Parameter]
    public string EmptyText { get; set; } = "Preparing the run…";

    /// <summary>Raised with the chosen test (its report opens in the right pane).</summary>
    [Parameter]
    public EventCallback<TestSummary> OnSelectTest { get; set; }

    /// <summary>Raised when the operator opens the downloads list.</summary>
    [Parameter]
    public EventCallback OnSelectDownloads { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ml-3 pl-1.5 border-l border-border mb-1.5");

        // The Downloads entry exists only once at least one file has been downloaded; its count is
        // the number of filenames.
        if (Downloads.Count > 0)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "w-full text-left flex items-center gap-2 px-2 py-1.5 rounded-md mb-0.5 "
                + (ShowingDownloads ? "bg-primary/10 text-primary" : "hover:bg-accent text-foreground"));
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSelectDownloads));
            builder.OpenComponent<LucideIcon>(6);
            builder.AddComponentParameter(7, "Name", "download");
            builder.AddComponentParameter(8, "Size", 13);
            builder.AddComponentParameter(9, "Class", "shrink-0 text-muted-foreground");
            builder.CloseComponent();
            builder.AddMarkupContent(11, "<span class=\"text-xs font-medium truncate flex-1\">Downloads</span>");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "text-[11px] text-muted-foreground shrink-0");
            builder.AddContent(14, Downloads.Count);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The empty text is shown only while Rows is empty. The loop below then adds nothing, so
        // it and the text never show together.
        if (Rows.Count == 0)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "px-2 py-2 text-xs text-muted-foreground");
            builder.AddContent(17, EmptyText);
            builder.CloseElement();
        }

        foreach (var row in Rows)
        {
            // A row opens only when it has a report path and the test has finished; not-run and
            // running tests stay closed even if they have a path.
            var openable = row.ReportPath != null
                && row.Outcome is not (TestOutcome.NotRun or TestOutcome.InProgress);
            // Highlighting requires openable, so a stale SelectedTestFolder that points at an
            // unfinished row highlights nothing.
            var selected = openable && SelectedTestFolder == row.Folder;

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "w-full text-left flex items-center gap-2 px-2 py-1.5 rounded-md mb-0.5 " + RowClass(selected, openable));
            // Unopenable rows are disabled, so their click handler never fires even though one is
            // still attached.
            builder.AddAttribute(21, "disabled", !openable);
            builder.AddAttribute(22, "title", RowTitle(row, openable));
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(row, SelectAsync)));
            builder.OpenComponent<LucideIcon>(24);
            builder.AddComponentParameter(25, "Name", "file-text");
            builder.AddComponentParameter(26, "Size", 13);
            builder.AddComponentParameter(27, "Class", "shrink-0 text-muted-foreground");
            builder.CloseComponent();
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "text-xs font-medium mono truncate flex-1");
            builder.AddContent(31, row.Name);
            builder.CloseElement();

            // Unfinished tests show a dot (a pulsing amber one while running, a faint one before
            // it starts); finished ones show the outcome label.
            if (row.Outcome == TestOutcome.InProgress)
            {
                builder.AddMarkupContent(32, "<span class=\"inline-flex h-2 w-2 rounded-full shrink-0 bg-amber-500 animate-pulse\" role=\"img\" aria-label=\"running\"></span>");
            }
            else if (row.Outcome == TestOutcome.NotRun)
            {
                builder.AddMarkupContent(33, "<span class=\"inline-flex h-2 w-2 rounded-full shrink-0 bg-muted-foreground/40\" role=\"img\" aria-label=\"not run yet\"></span>");
            }
            else
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "text-[11px] font-semibold shrink-0 " + TestOutcomeDisplay.SidebarClass(row.Outcome));
                builder.AddContent(36, row.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the summary from the row, with Status taking the row's display label.
    /// </summary>
    private Task SelectAsync(LiveTestRow row) =>
        OnSelectTest.InvokeAsync(new TestSummary
        {
            Name = row.Name,
            Folder = row.Folder,
            ReportPath = row.ReportPath,
            Status = row.Label,
        });

    /// <summary>
    /// Selection wins over hover styling; rows that can't open get a plain cursor and no hover
    /// highlight.
    /// </summary>
    private static string RowClass(bool selected, bool openable)
    {
        if (selected)
        {
            return "bg-primary/10 text-primary";
        }

        return openable ? "hover:bg-accent text-foreground" : "text-foreground cursor-default";
    }

    /// <summary>
    /// The tooltip explains why a row can't open: not started, still running, or finished without a
    /// report.
    /// </summary>
    private static string RowTitle(LiveTestRow row, bool openable) => openable
        ? "Open the test report"
        : row.Outcome switch
        {
            TestOutcome.NotRun => "Not run yet",
            TestOutcome.InProgress => "Running",
            _ => "No report written",
        };
}
