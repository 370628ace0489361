using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Transfer;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

/// <summary>Exports the current project as one portable ZIP file.</summary>
public class ExportProjectEditor : ComponentBase
{
    const int DefaultDays = 7;
    const int MaxDays = 3650;
    const double BytesPerMegabyte = 1024 * 1024;
    const double MegabytesPerGigabyte = 1024;

    [Inject]
    BlazorBlueprint.Components.ToastService Toast { get; set; } = null!;

    [Inject]
    ISaveFilePicker SavePicker { get; set; } = null!;

    [Inject]
    ProjectManager Project { get; set; } = null!;

    [Parameter]
    public EventCallback OnClose { get; set; }

    int _days = DefaultDays;
    bool _includeRuns;
    bool _allRuns;
    bool _exporting;
    string? _error;
    ExportEstimate? _estimate;

    /// <summary>What to pack along with the project, or <see langword="null"/> for the project alone.</summary>
    RunSelection? Selection => _includeRuns
        ? _allRuns ? RunSelection.All : new RunSelection(_days)
        : null;

    /// <summary>
    /// A null estimate means a count is running or has failed. Only the file text says so; the run
    /// and size texts stay empty.
    /// </summary>
    string FilesText => _estimate is { } estimate ? Count(estimate.ProjectFiles, "file", "files") : "counting…";

    string RunsText => _estimate is { } estimate ? Count(estimate.Runs, "run", "runs") + " selected" : "";

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 files".
    /// </summary>
    static string Count(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    string SizeText => _estimate is { } estimate ? "About " + FormatSize(estimate.Bytes) : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var projectName = Project.Current?.Name;

        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", projectName ?? "Project");
        builder.AddComponentParameter(2, "Title", "Export project");
        builder.AddComponentParameter(3, "Description", "Saves " + projectName + " as one ZIP file.");
        builder.AddComponentParameter(4, "SaveText", "Export…");
        builder.AddComponentParameter(5, "SavingText", "Exporting…");
        // Export is offered only where a native save dialog exists. RenderNotes shows a hint when
        // it doesn't.
        builder.AddComponentParameter(6, "CanSave", !_exporting && SavePicker.SupportsDialog);
        // SaveAsync always returns an empty list, so export failures never appear as editor field
        // errors. They show as the alert built in RenderNotes.
        builder.AddComponentParameter(7, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveAsync));
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddAttribute(9, "FooterNote", (RenderFragment)RenderFooterNote);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderSections);
        builder.CloseComponent();
    }

    void RenderFooterNote(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "text-xs text-muted-foreground");
        builder.AddContent(2, SizeText);
        builder.CloseElement();
    }

    void RenderSections(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Project files");
        builder.AddComponentParameter(2, "Description", "Tests, plans, procedures, utils and devices. Always included.");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderProjectFiles);
        builder.CloseComponent();

        builder.OpenComponent<Section>(4);
        builder.AddComponentParameter(5, "Title", "Agent workspace");
        builder.AddComponentParameter(6, "Description", "Runs with their reports and screenshots.");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderWorkspace);
        builder.CloseComponent();

        builder.OpenComponent<Section>(8);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderNotes);
        builder.CloseComponent();
    }

    void RenderProjectFiles(RenderTreeBuilder builder)
    {
        builder.OpenComponent<StatusMarker>(0);
        builder.AddComponentParameter(1, "Tone", StatusTone.Neutral);
        builder.AddComponentParameter(2, "Label", FilesText);
        builder.CloseComponent();
    }

    void RenderWorkspace(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2");
        builder.OpenComponent<BbCheckbox>(2);
        builder.AddComponentParameter(3, "Id", "export-include-runs");
        builder.AddComponentParameter(4, "Checked", _includeRuns);
        builder.AddComponentParameter(5, "Disabled", _exporting);
        builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, SetIncludeRunsAsync));
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(7);
        builder.AddComponentParameter(8, "For", "export-include-runs");
        builder.AddComponentParameter(9, "Class", "font-normal cursor-pointer");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Include agent workspace")));
        builder.CloseComponent();
        builder.CloseElement();

        // The run choice is only built while runs are included. The days and all-runs values
        // survive hiding, so re-ticking the box restores the previous choice.
        if (_includeRuns)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "flex flex-col gap-2 pl-6");
            builder.OpenComponent<BbRadioGroup<bool>>(13);
            builder.AddComponentParameter(14, "Value", _allRuns);
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetAllRunsAsync));
            builder.AddComponentParameter(16, "AriaLabel", "Which runs");
            builder.AddComponentParameter(17, "Disabled", _exporting);
            builder.AddComponentParameter(18, "Class", "gap-2");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)RenderRunChoice);
            builder.CloseComponent();
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "text-xs text-muted-foreground");
            builder.AddContent(22, RunsText);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    void RenderRunChoice(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2");
        builder.OpenComponent<BbRadioGroupItem<bool>>(2);
        builder.AddComponentParameter(3, "Value", false);
        builder.AddComponentParameter(4, "Id", "export-runs-recent");
        builder.AddComponentParameter(5, "AriaLabel", "Runs from the last days");
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(6);
        builder.AddComponentParameter(7, "For", "export-runs-recent");
        builder.AddComponentParameter(8, "Class", "font-normal");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Runs from the last")));
        builder.CloseComponent();
        builder.OpenComponent<BbNumericInput<int>>(10);
        builder.AddComponentParameter(11, "Value", _days);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<int>(this, SetDaysAsync));
        builder.AddComponentParameter(13, "Min", (int?)1);
        builder.AddComponentParameter(14, "Max", (int?)MaxDays);
        builder.AddComponentParameter(15, "AriaLabel", "Days");
        builder.AddComponentParameter(16, "Class", "w-20 h-7");
        // The day count applies only to the "recent" choice, so the field is locked while all runs
        // are selected.
        builder.AddComponentParameter(17, "Disabled", _exporting || _allRuns);
        builder.CloseComponent();
        builder.AddMarkupContent(18, "<span>days</span>");
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "flex items-center gap-2");
        builder.OpenComponent<BbRadioGroupItem<bool>>(21);
        builder.AddComponentParameter(22, "Value", true);
        builder.AddComponentParameter(23, "Id", "export-runs-all");
        builder.AddComponentParameter(24, "AriaLabel", "All runs");
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(25);
        builder.AddComponentParameter(26, "For", "export-runs-all");
        builder.AddComponentParameter(27, "Class", "font-normal");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(0, "All runs")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    void RenderNotes(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-2 text-xs text-muted-foreground");
        builder.OpenComponent<LucideIcon>(2);
        builder.AddComponentParameter(3, "Name", "lock");
        builder.AddComponentParameter(4, "Size", 14);
        builder.AddComponentParameter(5, "Class", "shrink-0");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n                Secrets, app state and Git history are never exported.\n            ");
        builder.CloseElement();

        if (!SavePicker.SupportsDialog)
        {
            builder.AddMarkupContent(7, "<div class=\"text-xs text-muted-foreground\">Export saves a file on this computer and is available in BridaVan Desktop.</div>");
        }

        if (_error != null)
        {
            builder.OpenComponent<BbAlert>(8);
            builder.AddComponentParameter(9, "Variant", AlertVariant.Destructive);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddAttribute(1, "ChildContent", (RenderFragment)(description => description.AddContent(0, _error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// An export always starts at a fixed point – the project alone – so that the estimate matches
    /// the selection pre-ticked when the user opens it.
    /// </summary>
    protected override Task OnInitializedAsync() => EstimateAsync();

    async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        await ExportAsync();
        return [];
    }

    Task SetIncludeRunsAsync(bool include)
    {
        _includeRuns = include;
        return EstimateAsync();
    }

    Task SetAllRunsAsync(bool all)
    {
        _allRuns = all;
        return EstimateAsync();
    }

    Task SetDaysAsync(int days)
    {
        // Clamping repeats the input's Min and Max here so that a typed or pasted value outside
        // 1..3650 can never reach RunSelection.
        _days = Math.Clamp(days, 1, MaxDays);
        return EstimateAsync();
    }

    /// <summary>Recounts what the export would pack – the current selection walks the workspace.</summary>
    async Task EstimateAsync()
    {
        // With no open project there is nothing to count, and the estimate keeps its last value.
        if (Project.Current is not { } project)
        {
            return;
        }

        var selection = Selection;
        // Clearing the estimate first switches the labels back to "counting…" and blanks the size
        // and run texts. A failed count then leaves them blank rather than showing numbers for an
        // earlier selection.
        _estimate = null;
        try
        {
            // The count walks the project folder and the workspace on a pool thread, so big run
            // folders don't freeze the UI. Only IO and access errors are caught here; any other
            // exception propagates to the caller.
            _estimate = await Task.Run(() => ProjectExport.Estimate(project.FullPath, selection, DateTimeOffset.Now));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed estimate leaves _error set until an export starts or the editor closes.
            // Toggling options does not clear it even when the next count succeeds.
            _error = "The project could not be read: " + e.Message;
        }
    }

    async Task ExportAsync()
    {
        if (Project.Current is not { } project)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        // The picker opens in the folder that contains the project. The suggested name is built
        // from the same timestamp that is passed to the export.
        var destination = await SavePicker.PickSaveFileAsync(
            ProjectExport.SuggestedFileName(project.Name, now),
            "ZIP archive",
            Path.GetDirectoryName(project.FullPath));
        // A null destination means the dialog was cancelled. Nothing has changed at this point, so
        // there is no state to reset.
        if (destination is null)
        {
            return;
        }

        _exporting = true;
        _error = null;
        // Rendering here disables the controls and Save before the long pack starts, rather than
        // after the await returns.
        StateHasChanged();

        try
        {
            // Runs and their screenshots run to hundreds of megabytes – pack them off the UI thread.
            var selection = Selection;
            // Selection is read once on the UI thread before packing starts, so the archive holds
            // what the options showed when Export was pressed. The controls are disabled while
            // _exporting is set, and a later change cannot alter the archive mid-write.
            await Task.Run(() => ProjectExport.ExportAsync(project.FullPath, destination, selection, now));
            Toast.Success("Saved to " + destination, "Project exported");
            // _exporting must be false before CloseAsync, because CloseAsync returns early while
            // an export is running. Without this line a successful export would never close the
            // editor.
            _exporting = false;
            await CloseAsync();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _error = "The export failed: " + e.Message;
            // Clearing the flag re-enables the controls and Save so the user can pick another
            // location and retry. The editor stays open with the error shown.
            _exporting = false;
        }
    }

    /// <summary>
    /// Sizes are binary units: below 1 MiB the text is "&lt; 1 MB", below 1024 MiB it shows whole
    /// MB, and above that it shows GB with one decimal. For example, 5,242,880 bytes shows as "5
    /// MB", and 1,610,612,736 bytes shows as "1.5 GB".
    /// </summary>
    static string FormatSize(long bytes)
    {
        var megabytes = bytes / BytesPerMegabyte;
        if (megabytes < 1)
        {
            return "< 1 MB";
        }

        return megabytes < MegabytesPerGigabyte
            ? $"{megabytes:0} MB"
            : $"{megabytes / MegabytesPerGigabyte:0.0} GB";
    }

    async Task CloseAsync()
    {
        // While an export is running, Cancel does nothing, so the editor can't be torn down under
        // an unfinished write.
        if (_exporting)
        {
            return;
        }

        _error = null;
        await OnClose.InvokeAsync();
    }
}
