using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Full-page editor for the triggers of a test or test plan. Each trigger is
/// saved as soon as it is added, so Done and Close both just leave.
/// </summary>
public class TriggerPage : ComponentBase
{
    [Parameter] public Domain.File TargetFile { get; set; } = null!;
    [Parameter] public bool TargetIsPlan { get; set; }
    [Parameter, EditorRequired] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", TargetIsPlan ? "Test Plans" : "Tests");
        // TargetFile can still be null despite the null! default, so the title falls back to
        // generic wording.
        builder.AddComponentParameter(2, "Title", "Triggers for " + (TargetFile?.Name ?? "this test"));
        builder.AddComponentParameter(3, "Description", "Start this automatically: on a schedule, or when an email arrives.");
        builder.AddComponentParameter(4, "SaveText", "Done");
        builder.AddComponentParameter(5, "SavingText", "Closing…");
        builder.AddComponentParameter(6, "CancelText", "Close");
        builder.AddComponentParameter(7, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(DoneAsync));
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, OnClose));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<TriggerEditor>(10);
            body.AddComponentParameter(11, "TargetFile", TargetFile);
            body.AddComponentParameter(12, "TargetIsPlan", TargetIsPlan);
            body.CloseComponent();
        }));
        builder.AddAttribute(13, "FooterNote", (RenderFragment)(note =>
            note.AddMarkupContent(14,
                "<span class=\"text-xs text-muted-foreground\">Add as many triggers as you need — each is saved right away.</span>")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Triggers are already saved by TriggerEditor, so Done only closes. It reports no errors so
    /// the editor treats the save as successful.
    /// </summary>
    private async Task<IReadOnlyList<EditorError>> DoneAsync()
    {
        await OnClose.InvokeAsync();
        return [];
    }
}
