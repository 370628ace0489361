using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The menu over one test of a run's tree. <b>Rerun this test</b> and <b>Open in editor</b> are what
/// a failing test is worth this menu for; the export entries appear when the test's execution
/// report is ready.
/// </summary>
public class TestContextMenu : ComponentBase
{
    /// <summary>The test the menu acts on.</summary>
    [Parameter, EditorRequired]
    public required TestSummary Test { get; set; }

    /// <summary>Where the menu opens - where the test was right-clicked.</summary>
    [Parameter]
    public double X { get; set; }

    /// <inheritdoc cref="X"/>
    [Parameter]
    public double Y { get; set; }

    /// <summary>Whether a single-test rerun of this test is worth offering, and why not when it is not.</summary>
    [Parameter, EditorRequired]
    public required RerunRoute Rerun { get; set; }

    /// <summary>Whether the run kept its conversation, without which no report can be written.</summary>
    [Parameter]
    public bool CanGenerateReport { get; set; }

    /// <summary>Writes this test's execution report out of the run's conversation.</summary>
    [Parameter]
    public EventCallback OnGenerateReport { get; set; }

    /// <summary>Exports the test's execution report as PDF.</summary>
    [Parameter]
    public EventCallback OnExportPdf { get; set; }

    /// <summary>Exports the test's execution report as JSON.</summary>
    [Parameter]
    public EventCallback OnExportJson { get; set; }

    /// <summary>Exports the test's execution report as JUnit XML.</summary>
    [Parameter]
    public EventCallback OnExportJUnit { get; set; }

    /// <summary>Opens the folder the test's files live in in the OS file manager.</summary>
    [Parameter]
    public EventCallback OnOpenFolder { get; set; }

    /// <summary>Whether the test's report is being written right now.</summary>
    private bool IsReportPending =>
        Test.ReportState is ExecutionReportState.Queued or ExecutionReportState.Writing;

    /// <summary>Why <b>Generate execution report</b> cannot be used, or what it does.</summary>
    private string GenerateHint =>
        !CanGenerateReport
            ? "This run kept no conversation or recorded no result for this test"
            : IsReportPending
                ? "The execution report is being written"
                : "Write this test's execution report from the run's conversation";

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    /// <summary>Asked for a single-test rerun of the test.</summary>
    [Parameter]
    public EventCallback OnRerun { get; set; }

    /// <summary>Opens the test's source file in the editor the user uses for code.</summary>
    [Parameter]
    public EventCallback OnOpenInEditor { get; set; }

    /// <summary>Asked to close the menu.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>A menu item's text.</summary>
    private static RenderFragment Text(string text) => content => content.AddContent(0, text);

    /// <summary>A menu item's click handler, passing on to the given callback.</summary>
    private EventCallback<MouseEventArgs> Click(EventCallback callback) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, callback);

    /// <summary>
    /// Sequence numbers are hard-coded and unique across the whole tree, including the nested items
    /// fragment; the diff matches frames by them, so a new item needs fresh numbers rather than a
    /// renumbering of the ones that stay.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContextMenu>(0);
        builder.AddComponentParameter(1, "X", X);
        builder.AddComponentParameter(2, "Y", Y);
        builder.AddComponentParameter(3, "Label", Test.Name);
        builder.AddComponentParameter(4, "MonoLabel", true);
        // OnClose is re-wrapped with this component as receiver, so closing the menu re-renders
        // this component as well as whoever supplied the callback.
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
        {
            // Any route other than Refused leaves the rerun item enabled; only Refused carries a
            // reason to show as its tooltip.
            var refused = Rerun as RerunRoute.Refused;
            items.OpenComponent<ContextMenuItem>(7);
            items.AddComponentParameter(8, "Icon", "rotate-ccw");
            items.AddComponentParameter(9, "Disabled", refused != null);
            items.AddComponentParameter(10, "title",
                refused != null ? refused.Reason : "Run only this test again, on the same device");
            items.AddComponentParameter(11, "OnClick", Click(OnRerun));
            items.AddAttribute(12, "ChildContent", Text("Rerun this test"));
            items.CloseComponent();

            // Read once so the disabled state and the tooltip judge the same value on this render.
            var sourcePath = Test.SourcePath;
            items.OpenComponent<ContextMenuItem>(13);
            items.AddComponentParameter(14, "Icon", "pencil");
            items.AddComponentParameter(15, "Disabled", sourcePath == null);
            items.AddComponentParameter(16, "title",
                sourcePath != null ? "Open " + sourcePath + " in the editor" : "No test file is known for this folder");
            items.AddComponentParameter(17, "OnClick", Click(OnOpenInEditor));
            items.AddAttribute(18, "ChildContent", Text("Open in editor"));
            items.CloseComponent();

            // Opening the folder has no precondition, so this item is never disabled.
            items.OpenComponent<ContextMenuItem>(19);
            items.AddComponentParameter(20, "Icon", "external-link");
            items.AddComponentParameter(21, "OnClick", Click(OnOpenFolder));
            items.AddAttribute(22, "ChildContent", Text("Open in file manager"));
            items.CloseComponent();

            // The separator is always drawn, since exactly one branch below always adds at least
            // one item after it.
            items.OpenComponent<ContextMenuSeparator>(23);
            items.CloseComponent();

            // Only Ready swaps in the three export items; every other state, including Pending and
            // Generating, shows the generate item instead, so the menu never offers export and
            // generate together.
            if (Test.ReportState == ExecutionReportState.Ready)
            {
                items.OpenComponent<ContextMenuItem>(24);
                items.AddComponentParameter(25, "Icon", "file-down");
                items.AddComponentParameter(26, "OnClick", Click(OnExportPdf));
                items.AddAttribute(27, "ChildContent", Text("Export as PDF"));
                items.CloseComponent();

                items.OpenComponent<ContextMenuItem>(28);
                items.AddComponentParameter(29, "Icon", "braces");
                items.AddComponentParameter(30, "OnClick", Click(OnExportJson));
                items.AddAttribute(31, "ChildContent", Text("Export as JSON"));
                items.CloseComponent();

                items.OpenComponent<ContextMenuItem>(32);
                items.AddComponentParameter(33, "Icon", "file-code");
                items.AddComponentParameter(34, "OnClick", Click(OnExportJUnit));
                items.AddAttribute(35, "ChildContent", Text("Export as JUnit XML"));
                items.CloseComponent();
            }
            else
            {
                items.OpenComponent<ContextMenuItem>(36);
                items.AddComponentParameter(37, "Icon", "file-plus-2");
                // Disabled while a report is queued or being written, so a second click cannot
                // start a duplicate; GenerateHint checks the same two conditions in the same order
                // to explain why.
                items.AddComponentParameter(38, "Disabled", !CanGenerateReport || IsReportPending);
                items.AddComponentParameter(39, "title", GenerateHint);
                items.AddComponentParameter(40, "OnClick", Click(OnGenerateReport));
                items.AddAttribute(41, "ChildContent", Text("Generate execution report"));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
