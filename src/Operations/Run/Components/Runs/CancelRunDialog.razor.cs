using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Services.Runs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Confirms giving a run up: a queued run leaves the queue and never starts, a running one
/// is stopped. Nothing shows for a run that has already ended.
/// </summary>
public class CancelRunDialog : ComponentBase
{
    [Parameter]
    public Services.Runs.Run? Run { get; set; }

    [Parameter]
    public EventCallback OnConfirm { get; set; }

    [Parameter]
    public EventCallback OnDismiss { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var run = this.Run;
        // An ended run, or no run, renders nothing, so a dialog left open closes itself once the
        // run finishes on its own.
        if (run is null || run.IsEnded) return;
        var queued = run.Status == RunStatus.Queued;
        __builder.OpenComponent<ConfirmDialog>(0);
        // Open is always true: the parent shows the dialog by setting Run and hides it by clearing
        // Run.
        __builder.AddComponentParameter(1, "Open", true);
        __builder.AddComponentParameter(2, "Title", (queued ? "Cancel queued run" : "Stop run") + " " + RunDisplay.Name(run) + "?");
        __builder.AddComponentParameter(3, "Description", queued
            ? "It leaves the queue and never starts."
            : "The agent is interrupted, and the tests it has not finished are not run. What it did so far stays in the run's history.");
        __builder.AddComponentParameter(4, "ConfirmText", queued ? "Cancel run" : "Stop run");
        __builder.AddComponentParameter(5, "CancelText", queued ? "Keep in queue" : "Keep running");
        __builder.AddComponentParameter(6, "Destructive", true);
        __builder.AddComponentParameter(7, "Irreversible", true);
        // Both buttons only forward to the parent; this dialog neither cancels nor stops anything
        // itself.
        __builder.AddComponentParameter(8, "OnConfirm", EventCallback.Factory.Create(this, OnConfirm));
        __builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, OnDismiss));
        __builder.CloseComponent();
    }
}
