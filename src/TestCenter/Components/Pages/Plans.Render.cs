using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Pages;

// The page's root: its title, the list beside the editor or
// triggers (RenderList, RenderDetail), and the run, delete and changed-on-disk confirmations.
public partial class Plans
{
    /// <summary>
    /// Sequence numbers must be literal constants that stay the same on every render, so the diff
    /// can match frames; the gaps between them do no harm.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", PageTitleContent);
        builder.CloseComponent();

        builder.OpenComponent<ListDetail>(3);
        // The detail pane opens for either the plan editor or the schedule editor.
        builder.AddComponentParameter(4, "Open", _dialogOpen || _scheduleOpen);
        builder.AddComponentParameter(5, "OpenKey", OpenKey);
        // This is passed as a delegate, so ListDetail reads the dirty state when it needs it
        // rather than the value at this render.
        builder.AddComponentParameter(6, "IsDirty", (Func<bool>)EditorHasUnsavedChanges);
        builder.AddComponentParameter(7, "DetailName", _dialogStem ?? "the new plan");
        builder.AddAttribute(8, "Detail", (RenderFragment)RenderDetail);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderList);
        // The reference capture has to come after every attribute of the component.
        builder.AddComponentReferenceCapture(129, CaptureList);
        builder.CloseComponent();

        // Unlike the dialogs below, this warning is in the tree only while a run confirmation is
        // pending.
        if (_runConfirm is { } rc)
        {
            builder.OpenComponent<RunUnsavedWarning>(130);
            builder.AddComponentParameter(131, "Count", rc.Count);
            builder.AddComponentParameter(132, "OnCancel", EventCallback.Factory.Create(this, RunConfirmCancel));
            builder.AddComponentParameter(133, "OnRunWithoutSaving", EventCallback.Factory.Create(this, RunConfirmWithoutSaving));
            builder.AddComponentParameter(134, "OnSaveAndRun", EventCallback.Factory.Create(this, RunConfirmSaveAndRunAsync));
            builder.CloseComponent();
        }

        builder.OpenComponent<ConfirmDialog>(135);
        // Both dialogs stay in the tree and open through this flag. While a dialog is closed, the
        // null stem shows as empty text in its title.
        builder.AddComponentParameter(136, "Open", _deleteConfirmStem is not null);
        builder.AddComponentParameter(137, "Title", $"Delete plan '{_deleteConfirmStem}'?");
        builder.AddComponentParameter(138, "Irreversible", true);
        builder.AddComponentParameter(139, "Destructive", true);
        builder.AddComponentParameter(140, "ConfirmText", "Delete");
        builder.AddComponentParameter(146, "OnConfirm", EventCallback.Factory.Create(this, DeleteConfirmedAsync));
        builder.AddComponentParameter(147, "OnCancel", EventCallback.Factory.Create(this, CancelDelete));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(148);
        builder.AddComponentParameter(149, "Open", _diskConflict is not null);
        builder.AddComponentParameter(150, "Title", $"{_diskConflict?.Stem} changed on disk");
        builder.AddComponentParameter(151, "Description", "Another program changed this plan since you opened it. Overwrite it with your edit, or reload it and lose your edit.");
        builder.AddComponentParameter(152, "ConfirmText", "Overwrite");
        builder.AddComponentParameter(153, "Destructive", true);
        builder.AddComponentParameter(154, "OnConfirm", EventCallback.Factory.Create(this, OverwritePlanAsync));
        builder.AddComponentParameter(155, "OnCancel", EventCallback.Factory.Create(this, DismissDiskConflict));
        builder.AddAttribute(156, "Alternative", (RenderFragment)RenderReloadButton);
        builder.CloseComponent();
    }
}
