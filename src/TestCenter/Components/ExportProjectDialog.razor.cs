using System.Globalization;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Transfer;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Offers the open project as one ZIP — always the project files, optionally the
/// agent workspace, with its reports and screenshots, for a chosen number of days.
/// </summary>
public partial class ExportProjectDialog
{
    private const int DefaultDays = 7;
    private const int MaxDays = 3650;
    private const double BytesPerMegabyte = 1024.0 * 1024.0;

    /// <summary>One decimal from this many megabytes — reads better as gigabytes.</summary>
    private const double MegabytesPerGigabyte = 1024.0;

    private ElementReference _overlay;
    private bool _overlayFocused;
    private bool _wasOpen;

    private bool _includeRuns;
    private bool _allRuns;
    private int _days = DefaultDays;

    /// <summary>Nulled while the tree is being counted and again when the dialog closes.</summary>
    private ExportEstimate? _estimate;
    private bool _exporting;
    private string? _error;

    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private ISaveFilePicker SavePicker { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>The runs to ship, or <c>null</c> for a project-only export.</summary>
    private RunSelection? Selection => _includeRuns
        ? _allRuns ? RunSelection.All : new RunSelection(_days)
        : null;

    private string FilesText => _estimate is { } e ? Count(e.ProjectFiles, "file", "files") : "counting…";

    private string RunsText => _estimate is { } e ? Count(e.Runs, "run", "runs") + " selected" : "";

    private static string Count(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    private string SizeText => _estimate is { } e ? "About " + FormatSize(e.Bytes) : "";

    protected override async Task OnParametersSetAsync()
    {
        if (Open && !_wasOpen)
        {
            await EstimateAsync();
        }

        // Remembers whether the dialog was already open, so the estimate runs only on the
        // closed-to-open change and not on every parameter update.
        _wasOpen = Open;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus moves to the overlay once per opening, so Escape reaches its key handler. The flag
        // resets on close, so the next opening focuses again.
        if (Open && !_overlayFocused)
        {
            _overlayFocused = true;
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            _overlayFocused = false;
        }
    }

    private Task SetIncludeRunsAsync(bool include)
    {
        _includeRuns = include;
        return EstimateAsync();
    }

    private Task SetAllRunsAsync(bool all)
    {
        _allRuns = all;
        return EstimateAsync();
    }

    private Task SetDaysAsync(string? text)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days))
        {
            // A half-typed number in the field — keep the last good value until it resolves.
            return Task.CompletedTask;
        }

        // Out-of-range input is clamped to 1 to MaxDays, so 0 becomes 1 and 9999 becomes 3650.
        _days = Math.Clamp(days, 1, MaxDays);
        return EstimateAsync();
    }

    private async Task EstimateAsync()
    {
        var project = Project.Current;
        if (project is null)
        {
            return;
        }

        // Read the selection before the estimate is cleared and the await starts, so the count
        // matches the options set at the time of the call.
        var selection = Selection;
        // Clearing the estimate makes the file count show "counting…" and empties the run and size
        // texts while the new estimate is worked out.
        _estimate = null;
        try
        {
            _estimate = await Task.Run(() => ProjectExport.Estimate(project.FullPath, selection, DateTimeOffset.Now));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _error = $"The project could not be read: {exception.Message}";
        }
    }

    private async Task ExportAsync()
    {
        var project = Project.Current;
        if (project is null)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var destination = await SavePicker.PickSaveFileAsync(
            ProjectExport.SuggestedFileName(project.Name, now),
            ArchiveFilter,
            Path.GetDirectoryName(project.FullPath));
        if (destination is null)
        {
            return;
        }

        _exporting = true;
        _error = null;
        StateHasChanged();

        try
        {
            // Read at save time, after the picker returns, so options changed while the picker was
            // open still apply.
            var selection = Selection;
            await Task.Run(() => ProjectExport.ExportAsync(project.FullPath, destination, selection, now));

            Toast.Success($"Saved to {destination}", "Project exported");
            // Cleared before closing, because CloseAsync does nothing while an export is running.
            _exporting = false;
            await CloseAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _error = $"The export failed: {exception.Message}";
            _exporting = false;
        }
    }

    private static string FormatSize(long bytes)
    {
        var megabytes = bytes / BytesPerMegabyte;
        if (megabytes < 1)
        {
            return "< 1 MB";
        }

        // 1536 MB is 1.5 GB, and 1023.6 MB is shown as "1024 MB" because the check happens before
        // rounding.
        return megabytes < MegabytesPerGigabyte
            ? $"{megabytes:0} MB"
            : $"{megabytes / MegabytesPerGigabyte:0.0} GB";
    }

    private async Task CloseAsync()
    {
        // The dialog stays open while exporting, whether the close comes from the overlay, Escape
        // or Cancel.
        if (_exporting)
        {
            return;
        }

        _error = null;
        _estimate = null;
        Open = false;
        // Reset here as well, so reopening through the parameter counts as a new opening and
        // estimates again.
        _wasOpen = false;
        await OpenChanged.InvokeAsync(false);
    }
}
