using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// One row per test of a live run, with a marker for where it stands.
///
/// Click handlers go through <see cref="LoopHandlers" />, because the rows are <see cref="LiveTestRow" />
/// records rebuilt from the run's progress on every snapshot, and the handlers have to keep working
/// across those rebuilds.
/// </summary>
public class LiveRunRows : ComponentBase
{
    #region Fields

    /// <summary>
    /// One instance for the component's life, so handlers built from it keep working when the rows
    /// are rebuilt.
    /// </summary>
    private readonly LoopHandlers _loop = new();
    #endregion

    #region Parameters

    /// <summary>Every test of the run, in the order they run in.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<LiveTestRow> Rows { get; set; } = Array.Empty<LiveTestRow>();

    /// <summary>Shown under the run's name until its first test has a row of its own.</summary>
    [Parameter]
    public string EmptyText { get; set; } = "Preparing the run…";

    /// <summary>The folder of the test being read, highlighted; <c>null</c> for none.</summary>
    [Parameter]
    public string? SelectedTestFolder { get; set; }

    /// <summary>The files the run has written so far, shown as a <i>Downloads</i> row above the tests.</summary>
    [Parameter]
    public IReadOnlyList<string> Downloads { get; set; } = Array.Empty<string>();

    /// <summary>Whether the page is reading them now.</summary>
    [Parameter]
    public bool ShowingDownloads { get; set; }

    /// <summary>A test's row, which the page opens if it has written an answer.</summary>
    [Parameter]
    public EventCallback<TestSummary> OnSelectTest { get; set; }

    /// <summary>The run's <i>Downloads</i> row, which the page opens like any other reading.</summary>
    [Parameter]
    public EventCallback OnSelectDownloads { get; set; }
    #endregion

    #region Methods

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ml-3 pl-1.5 border-l border-border mb-1.5");

        // The Downloads row appears only once the run has written at least one file, with the file
        // count trailing.
        if (Downloads.Count > 0)
        {
            builder.OpenComponent<NavRow>(2);
            builder.AddComponentParameter(3, nameof(NavRow.Label), "Downloads");
            builder.AddComponentParameter(4, nameof(NavRow.Icon), "download");
            builder.AddComponentParameter(5, nameof(NavRow.Active), ShowingDownloads);
            builder.AddComponentParameter(6, nameof(NavRow.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, OnSelectDownloads));

            builder.AddAttribute(7, nameof(NavRow.Trailing), (RenderFragment)(builder2 => builder2.AddContent(8, Downloads.Count)));

            builder.CloseComponent();
        }

        // A run that has not written its first event has no tests yet, but it is not empty: nothing
        // has failed, nothing is finished, it is getting ready.
        if (Rows.Count == 0)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "px-2 py-2 text-xs text-muted-foreground");
            builder.AddContent(11, EmptyText);
            builder.CloseElement();
        }

        // Rows are drawn in the order given, which is the order the tests run in.
        foreach (var row in Rows)
        {
            var testRow = row;

            // Openable means there is a report to read. A row that cannot open is disabled, so it
            // says so rather than silently ignoring the click.
            var openable = IsOpenable(testRow);

            // A row that cannot open is never shown as selected, even if its folder matches.
            var selected = openable && SelectedTestFolder == testRow.Folder;

            builder.OpenComponent<NavRow>(12);
            builder.AddComponentParameter(13, nameof(NavRow.Label), testRow.Name);
            builder.AddComponentParameter(14, nameof(NavRow.MonoLabel), true);
            builder.AddComponentParameter(15, nameof(NavRow.Icon), "file-text");
            builder.AddComponentParameter(16, nameof(NavRow.Active), selected);
            builder.AddComponentParameter(17, nameof(NavRow.Disabled), !openable);
            builder.AddComponentParameter(18, "title", RowTitle(testRow, openable));

            // The handler is bound to this row through the loop helper instead of a fresh closure,
            // so it stays valid as rows are rebuilt on each snapshot.
            builder.AddComponentParameter(19, nameof(NavRow.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(testRow, SelectAsync)));

            builder.AddAttribute(20, nameof(NavRow.Trailing), (RenderFragment)(builder2 =>
            {
                // Running and not-run tests get a coloured dot with a spoken label; a finished
                // test shows its verdict text instead.
                if (testRow.Outcome == TestOutcome.Running)
                {
                    builder2.OpenElement(21, "span");
                    builder2.AddAttribute(22, "class", "inline-flex h-2 w-2 shrink-0 " + StatusTones.DotClass(StatusTone.Accent));
                    builder2.AddAttribute(23, "role", "img");
                    builder2.AddAttribute(24, "aria-label", "running");
                    builder2.CloseElement();
                }
                else if (testRow.Outcome == TestOutcome.Pending)
                {
                    builder2.OpenElement(25, "span");
                    builder2.AddAttribute(26, "class", "inline-flex h-2 w-2 shrink-0 " + StatusTones.DotClass(StatusTone.Neutral));
                    builder2.AddAttribute(27, "role", "img");
                    builder2.AddAttribute(28, "aria-label", "not run yet");
                    builder2.CloseElement();
                }
                else
                {
                    // The verdict of a finished test, coloured by its tone.
                    builder2.OpenElement(29, "span");
                    builder2.AddAttribute(30, "class", "font-medium " + StatusTones.TextClass(TestOutcomeDisplay.Tone(testRow.Outcome)));
                    builder2.AddContent(31, testRow.Label);
                    builder2.CloseElement();
                }
            }));

            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Whether the row has a report to read: a test that has not run yet or is still running has
    /// none to open.
    /// </summary>
    private static bool IsOpenable(LiveTestRow row) => row.ReportPath is not null
                                                       && row.Outcome is not (TestOutcome.Pending or TestOutcome.Running);

    private Task SelectAsync(LiveTestRow row)
    {
        // Disabled rows should not click, but the check is repeated here so a click that still
        // arrives never opens a test with no report.
        if (!IsOpenable(row))
        {
            return Task.CompletedTask;
        }

        // A test summary is built from the live row so the page can open it like a test of a
        // finished run; the row's label becomes its status.
        return OnSelectTest.InvokeAsync(new TestSummary
        {
            Name = row.Name,
            Folder = row.Folder,
            ReportPath = row.ReportPath,
            Status = row.Label
        });
    }

    /// <summary>
    /// A finished test with no report falls through to "No report written", which tells it apart
    /// from one that has not run yet.
    /// </summary>
    private static string RowTitle(LiveTestRow row, bool openable) => openable
                                                                          ? "Open the test report"
                                                                          : row.Outcome switch
                                                                          {
                                                                              TestOutcome.Running => "Running",
                                                                              TestOutcome.Pending => "Not run yet",
                                                                              _ => "No report written"
                                                                          };
    #endregion
}
