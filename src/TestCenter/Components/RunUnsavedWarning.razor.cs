using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Run pressed while buffers hold unsaved edits: the run uses the file on
/// disk, which doesn't have them. Save first (then run), or run without.
/// </summary>
public class RunUnsavedWarning : ComponentBase
{
    [Parameter] public int Count { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback OnRunWithoutSaving { get; set; }
    [Parameter] public EventCallback OnSaveAndRun { get; set; }

    /// <summary>
    /// For example, Count 1 gives "This test has…" and Count 3 gives "3 tests have…". A Count of 0
    /// still gets the plural wording.
    /// </summary>
    private string Explanation =>
        $"{(Count == 1 ? "This test has" : $"{Count} tests have")} unsaved changes. " +
        "A run uses the saved file on disk, so those edits won't be included.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        // Always open: the parent shows the warning by rendering this component and hides it by
        // removing it.
        builder.AddComponentParameter(1, "Open", true);
        builder.AddComponentParameter(2, "Title", "Run with unsaved changes?");
        builder.AddComponentParameter(3, "Description", Explanation);
        builder.AddComponentParameter(4, "ConfirmText", "Save & run");
        builder.AddComponentParameter(5, "BusyText", "Saving…");
        // The three callbacks are passed straight through, so saving and then running is entirely
        // the parent's job.
        builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create(this, OnSaveAndRun));
        builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
        builder.AddAttribute(8, "Alternative", (RenderFragment)(alt =>
        {
            alt.OpenComponent<BbButton>(9);
            alt.AddComponentParameter(10, "Variant", ButtonVariant.Outline);
            alt.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRunWithoutSaving));
            alt.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, "Run without saving")));
            alt.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
