using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// Last-chance check for window close: confirms before quitting with active Runs, and
/// before quitting when document editors hold unsaved autosave drafts. Drafts restore on
/// the next launch, so the promise on screen is literally true: "save" promotes drafts to
/// the real files now, "discard" deletes them, and either way the app quits.
/// </summary>
public class AppCloseGuard : ComponentBase, System.IDisposable
{
    private enum Reason { None, Runs, Unsaved }

    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private IAppLifecycle Lifecycle { get; set; } = null!;
    [Inject] private RunActivityBridge Bridge { get; set; } = null!;

    private Reason _reason = Reason.None;
    /// <summary>
    /// Snapshot taken when the dialog opens; Save all and Discard act on this list, not on a fresh
    /// scan.
    /// </summary>
    private List<string> _drafts = [];
    /// <summary>
    /// The exact delegate installed is kept, so Dispose clears the bridge's probe only if no other
    /// instance has replaced it since.
    /// </summary>
    private System.Func<bool>? _probe;

    override protected void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_reason == Reason.Runs)
        {
            __builder.OpenComponent<ConfirmDialog>(0);
                        __builder.AddComponentParameter(1, "Open", true);
                        __builder.AddComponentParameter(2, "Title", "Runs are still in flight");
                        // Reads ActiveRuns at render time, so the count updates if the dialog
                        // rerenders while runs finish; 1 gives singular wording.
                        __builder.AddComponentParameter(3, "Description", (Bridge.ActiveRuns == 1 ? "A run is" : $"{Bridge.ActiveRuns} runs are") + " still queued or running. Quitting discards the queue and interrupts what is executing. Partial results stay on disk, but nothing restarts on the next launch.");
                        __builder.AddComponentParameter(4, "ConfirmText", "Quit anyway");
                        __builder.AddComponentParameter(5, "CancelText", "Keep running");
                        __builder.AddComponentParameter(6, "Destructive", true);
                        __builder.AddComponentParameter(7, "Irreversible", true);
                        __builder.AddComponentParameter(8, "OnConfirm", EventCallback.Factory.Create(this, QuitNow));
                        __builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, Dismiss));
            __builder.CloseComponent();
            // Runs take priority; the unsaved-drafts dialog is never shown alongside the runs
            // dialog.
            return;
        }

        if (_reason == Reason.Unsaved)
        {
            __builder.OpenComponent<ConfirmDialog>(10);
                        __builder.AddComponentParameter(11, "Open", true);
                        __builder.AddComponentParameter(12, "Title", "Unsaved changes");
                        __builder.AddComponentParameter(13, "Description", (_drafts.Count == 1 ? "1 test has" : $"{_drafts.Count} tests have") + " unsaved changes. They're kept and restored on the next launch even if you quit. Save them to the files now, or discard them for good.");
                        __builder.AddComponentParameter(14, "ConfirmText", "Save all");
                        __builder.AddComponentParameter(15, "BusyText", "Saving…");
                        __builder.AddComponentParameter(16, "CancelText", "Keep editing");
                        __builder.AddComponentParameter(17, "OnConfirm", EventCallback.Factory.Create(this, SaveAllAndQuitAsync));
                        __builder.AddComponentParameter(18, "OnCancel", EventCallback.Factory.Create(this, Dismiss));
                        __builder.AddAttribute(19, "Alternative", (RenderFragment)(__builder2 =>
                        {
            __builder2.OpenComponent<BbButton>(20);
            __builder2.AddComponentParameter(21, "Variant", TypeCheck<ButtonVariant>(ButtonVariant.Destructive));
            __builder2.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardAndQuit));
            __builder2.AddAttribute(23, "ChildContent", (RenderFragment)(__builder3 =>
            {
            __builder3.AddContent(24, "Discard");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(25, "\n            ");
            __builder2.OpenComponent<BbButton>(26);
            __builder2.AddComponentParameter(27, "Variant", TypeCheck<ButtonVariant>(ButtonVariant.Outline));
            __builder2.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, QuitNow));
            __builder2.AddAttribute(29, "ChildContent", (RenderFragment)(__builder3 =>
            {
            __builder3.AddContent(30, "Quit anyway");
            }));
            __builder2.CloseComponent();
                        }));
            __builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        Bridge.CloseRequested += OnCloseRequested;
        _probe = HasUnsavedDrafts;
        // The bridge calls this probe to decide whether a close needs confirming at all.
        Bridge.UnsavedWorkProbe = _probe;
    }

    public void Dispose()
    {
        Bridge.CloseRequested -= OnCloseRequested;
        if (Bridge.UnsavedWorkProbe == _probe) Bridge.UnsavedWorkProbe = null;
    }

    private void OnCloseRequested() => InvokeAsync(() =>
    {
        // Active runs are checked first; the drafts dialog only opens when no runs are active.
        // This path always shows a dialog, relying on the bridge to raise CloseRequested only when
        // confirmation is needed.
        if (Bridge.HasActiveRuns)
        {
            _reason = Reason.Runs;
        }
        else
        {
            _drafts = CollectDrafts();
            _reason = Reason.Unsaved;
        }
        StateHasChanged();
    });

    /// <summary>
    /// Only hides the dialog; the bridge still holds the close until AllowClose is called.
    /// </summary>
    private void Dismiss() => _reason = Reason.None;

    private void QuitNow()
    {
        _reason = Reason.None;
        // AllowClose must precede Quit, otherwise the quit would raise another close request and
        // reopen the guard.
        Bridge.AllowClose();
        Lifecycle.Quit();
    }

    private async Task SaveAllAndQuitAsync()
    {
        // Drafts are promoted one after another; a failed one stays on disk for restore, and the
        // app quits regardless.
        foreach (var draftPath in _drafts) await PromoteDraftAsync(draftPath);
        QuitNow();
    }

    private void DiscardAndQuit()
    {
        foreach (var draftPath in _drafts) DeleteDraft(draftPath);
        QuitNow();
    }

    /// <summary>Whether the open project has documents with unsaved changes.</summary>
    private bool HasUnsavedDrafts()
    {
        var root = Project.Current;
        return root is not null
               && File.EnumerateDraftPaths(root.FullPath).Any();
    }

    private List<string> CollectDrafts()
    {
        var root = Project.Current;
        // With no open project there are no drafts, so the dialog reads "0 tests have".
        return root is null
            ? []
            : File.EnumerateDraftPaths(root.FullPath).ToList();
    }

    /// <summary>
    /// Writes the draft back to its real file and removes it. A failed write keeps the draft —
    /// better unsaved-but-recoverable than a lying "save".
    /// </summary>
    private static async Task PromoteDraftAsync(string draftPath)
    {
        var real = File.RealPathOfDraft(draftPath);
        try
        {
            var json = await System.IO.File.ReadAllTextAsync(draftPath);
            // The draft is deleted only after the write succeeds, so an IO or access error leaves
            // it in place to restore next launch.
            await System.IO.File.WriteAllTextAsync(real, json);
            System.IO.File.Delete(draftPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void DeleteDraft(string draftPath)
    {
        // A draft that cannot be deleted survives and is restored next launch even after Discard.
        try { System.IO.File.Delete(draftPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
