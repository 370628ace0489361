using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Reporting;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Empty-state pane for the execution report tab when no JSON report is available yet.
/// </summary>
public class NoReportPane : ComponentBase
{
    [Parameter, EditorRequired] public TestSummary Test { get; set; } = null!;
    [Parameter] public bool CanGenerate { get; set; }
    [Parameter] public string? Error { get; set; }

    /// <summary>
    /// Invoked with the displayed test when the user asks for the report to be generated.
    /// </summary>
    [Parameter] public EventCallback<TestSummary> OnGenerate { get; set; }

    /// <summary>
    /// Pending and Writing are treated alike: both show the spinner and both hide the generate
    /// button.
    /// </summary>
    private static bool IsBeingWritten(ExecutionReportState? state) =>
        state is ExecutionReportState.Queued or ExecutionReportState.Writing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-4 py-10 flex flex-col items-center gap-3 text-center text-sm text-muted-foreground");

        // Exactly one of three states is shown: in progress, failed with its error text, or no
        // report for any other state.
        var state = Test.ReportState;
        if (IsBeingWritten(state))
        {
            builder.OpenComponent<BbSpinner>(2);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "<div>The execution report is being written.</div>");
        }
        else if (state == ExecutionReportState.Failed)
        {
            builder.OpenComponent<LucideIcon>(4);
            builder.AddComponentParameter(5, "Name", "file-x");
            builder.AddComponentParameter(6, "Size", 20);
            builder.AddComponentParameter(7, "Class", StatusTones.TextClass(StatusTone.Danger));
            builder.CloseComponent();
            builder.AddMarkupContent(8, "<div>The execution report could not be written.</div>");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "text-xs max-w-md break-words");
            // Error is added as text content, so it is escaped and not parsed as markup; a null
            // Error leaves the line empty.
            builder.AddContent(11, Error);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<LucideIcon>(12);
            builder.AddComponentParameter(13, "Name", "file");
            builder.AddComponentParameter(14, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(15, "<div>No execution report was written for this test.</div>");
        }

        // The button needs both CanGenerate and a report that is not being written, so a second
        // generation cannot be requested while one is running.
        if (CanGenerate && !IsBeingWritten(Test.ReportState))
        {
            builder.OpenComponent<BbButton>(16);
            builder.AddComponentParameter(17, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(18, "Size", ButtonSize.Small);
            // The lambda reads Test when clicked, so it passes the test shown at click time to
            // OnGenerate.
            builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGenerate.InvokeAsync(Test)));
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(21);
                content.AddComponentParameter(22, "Name", "file-plus-2");
                content.AddComponentParameter(23, "Size", 13);
                content.AddComponentParameter(24, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddMarkupContent(25, "Generate execution report");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
