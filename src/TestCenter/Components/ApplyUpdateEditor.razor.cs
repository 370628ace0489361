using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BridaVan.TestCenter.Services.Transfer;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

public class ApplyUpdateEditor : ComponentBase
{
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IOpenFilePicker FilePicker { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    [Parameter]
    public EventCallback OnClose { get; set; }

    private enum UpdateStep { Choose, Review, Applying }

    /// <summary>
    /// Caps the paths listed per group. For example, 250 changed files list 200 paths and then "and
    /// 50 more".
    /// </summary>
    private const int ShownPerGroup = 200;

    private UpdateStep _step = UpdateStep.Choose;
    private string _path = string.Empty;
    private ProjectUpdatePlan? _plan;
    private string? _error;
    private bool _reading;
    /// Counts the reads started, so a read that a newer path replaced while it ran leaves the screen to the newer one.
    private int _reads;

    private const StatusTone AddedTone = StatusTone.Positive;
    private const StatusTone ChangedTone = StatusTone.Warning;
    private const StatusTone DeletedTone = StatusTone.Negative;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(0);
        // Falls back to "Project" when no project is open.
        builder.AddComponentParameter(1, "Parent", Project.Current?.Name ?? "Project");
        builder.AddComponentParameter(2, "Title", _step == UpdateStep.Choose ? "Apply an update" : "Review the update");
        builder.AddComponentParameter(3, "Description", Subtitle);
        builder.AddComponentParameter(4, "SaveText", SaveText);
        builder.AddComponentParameter(5, "SavingText", _step == UpdateStep.Choose ? "Reading…" : "Applying…");
        builder.AddComponentParameter(6, "CanSave", CanSave);
        builder.AddComponentParameter(7, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)SaveAsync);
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddComponentParameter(9, "FooterNote", (RenderFragment)(footer =>
        {
            // The Choose step has no Back button, because there is nothing to go back to.
            if (_step == UpdateStep.Choose)
            {
                return;
            }
            footer.OpenComponent<BbButton>(0);
            footer.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
            footer.AddComponentParameter(2, "Disabled", _step == UpdateStep.Applying);
            // Going back keeps _plan and _path, so the Choose step shows the "found" marker again
            // and Review can be reopened without rereading.
            footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _step = UpdateStep.Choose; }));
            footer.AddComponentParameter(4, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(0);
                button.AddComponentParameter(1, "Name", "arrow-left");
                button.AddComponentParameter(2, "Size", 13);
                button.AddComponentParameter(3, "Class", "mr-1.5");
                button.CloseComponent();
                button.AddContent(4, "Back");
            }));
            footer.CloseComponent();
        }));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(body =>
        {
            if (_step == UpdateStep.Choose)
            {
                body.AddContent(0, ChooseStep);
            }
            else if (_plan is { } plan)
            {
                body.AddContent(1, ReviewStep(plan));
            }
        }));
        builder.CloseComponent();
    }

    private RenderFragment ChooseStep => builder =>
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Update file");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<BbField>(0);
            section.AddComponentParameter(1, "ChildContent", (RenderFragment)(@field =>
            {
                @field.OpenComponent<BbFieldLabel>(0);
                @field.AddComponentParameter(1, "For", "apply-update-path");
                @field.AddComponentParameter(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Update file")));
                @field.CloseComponent();
                @field.OpenComponent<PathField>(3);
                @field.AddComponentParameter(4, "Id", "apply-update-path");
                @field.AddComponentParameter(5, "Value", _path);
                @field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, ReadAsync));
                @field.AddComponentParameter(7, "Placeholder", "Path to the update's .zip file");
                @field.AddComponentParameter(8, "AriaLabel", "Update file");
                @field.AddComponentParameter(9, "Browse", UpdateBrowse);
                @field.CloseComponent();
            }));
            section.CloseComponent();
            // Reading, error and found are shown in that order of priority, so only one of them
            // appears at a time.
            if (_reading)
            {
                section.OpenElement(2, "div");
                section.AddAttribute(3, "class", "flex items-center gap-2 text-xs text-muted-foreground");
                section.OpenComponent<BbSpinner>(4);
                section.AddComponentParameter(5, "Size", BlazorBlueprint.Components.SpinnerSize.Small);
                section.CloseComponent();
                section.AddMarkupContent(6, "<span>Reading the update…</span>");
                section.CloseElement();
            }
            else if (_error is not null)
            {
                section.OpenComponent<BbAlert>(7);
                section.AddComponentParameter(8, "Variant", AlertVariant.Destructive);
                section.AddComponentParameter(9, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertDescription>(0);
                    alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(description => description.AddContent(0, _error)));
                    alert.CloseComponent();
                }));
                section.CloseComponent();
            }
            else if (_plan is not null)
            {
                section.OpenComponent<StatusMarker>(10);
                section.AddComponentParameter(11, "Tone", StatusTone.Positive);
                section.AddComponentParameter(12, "Label", FoundText(_plan));
                section.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<Section>(3);
        builder.AddComponentParameter(4, "Title", "What an update does");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(section =>
        {
            section.AddMarkupContent(0,
                "<div class=\"flex flex-col gap-1.5 text-sm text-muted-foreground leading-relaxed\">"
                + "<span>It adds new files to your project and replaces files that changed. It removes the files the update lists for deletion.</span>\n"
                + "<span>Your runs, reports and app settings stay as they are.</span>\n"
                + "<span>Nothing changes until you confirm the list on the next screen.</span>"
                + "</div>");
        }));
        builder.CloseComponent();
    };

    private RenderFragment ReviewStep(ProjectUpdatePlan plan) => builder =>
    {
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Changes");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenElement(0, "div");
            section.AddAttribute(1, "class", "flex flex-wrap items-center gap-4");
            section.OpenComponent<StatusMarker>(2);
            section.AddComponentParameter(3, "Tone", AddedTone);
            section.AddComponentParameter(4, "Label", $"{plan.Count(UpdateChangeKind.Added)} added");
            section.CloseComponent();
            section.OpenComponent<StatusMarker>(5);
            section.AddComponentParameter(6, "Tone", ChangedTone);
            section.AddComponentParameter(7, "Label", $"{plan.Count(UpdateChangeKind.Changed)} changed");
            section.CloseComponent();
            section.OpenComponent<StatusMarker>(8);
            section.AddComponentParameter(9, "Tone", DeletedTone);
            section.AddComponentParameter(10, "Label", $"{plan.Count(UpdateChangeKind.Deleted)} deleted");
            section.CloseComponent();
            section.CloseElement();
            section.AddContent(11, ReviewNotices);
        }));
        builder.CloseComponent();
        builder.AddContent(3, Group(plan, UpdateChangeKind.Added, "Added"));
        builder.AddContent(4, Group(plan, UpdateChangeKind.Changed, "Changed"));
        builder.AddContent(5, Group(plan, UpdateChangeKind.Deleted, "Deleted"));
        builder.AddContent(6, Leftovers(plan));
    };

    private static RenderFragment Leftovers(ProjectUpdatePlan plan) => builder =>
    {
        // The section appears only when there are unchanged files or skipped entries to report.
        if (plan.Unchanged > 0 || plan.Skipped.Count > 0)
        {
            builder.OpenComponent<Section>(0);
            builder.AddComponentParameter(1, "Title", "Left as it is");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
            {
                if (plan.Unchanged > 0)
                {
                    section.OpenElement(0, "p");
                    section.AddAttribute(1, "class", "text-xs text-muted-foreground");
                    section.AddContent(2, Count(plan.Unchanged, "file is", "files are"));
                    section.AddContent(3, " already up to date.");
                    section.CloseElement();
                }
                section.AddContent(4, SkippedList(plan));
            }));
            builder.CloseComponent();
        }
    };

    /// Entries that were not read at all — present in the update but nothing could use them — show separately from files that were read and found to be the same.
    private static RenderFragment SkippedList(ProjectUpdatePlan plan) => builder =>
    {
        if (plan.Skipped.Count > 0)
        {
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "text-xs text-muted-foreground");
            builder.OpenElement(2, "summary");
            builder.AddAttribute(3, "class", "cursor-pointer");
            builder.AddContent(4, Count(plan.Skipped.Count, "entry is", "entries are"));
            builder.AddContent(5, " left alone");
            builder.CloseElement();
            builder.OpenElement(6, "ul");
            builder.AddAttribute(7, "class", "mt-1 pl-4 flex flex-col gap-0.5");
            foreach (var skipped in plan.Skipped)
            {
                builder.OpenElement(8, "li");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "font-mono");
                builder.AddContent(11, skipped.Path);
                builder.CloseElement();
                builder.AddContent(12, " ");
                builder.AddContent(13, skipped.Reason);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    };

    private RenderFragment ReviewNotices => builder =>
    {
        // The count is taken at each render, so the warning follows the current Git snapshot and
        // not the one from when the plan was read.
        var dirty = UncommittedChanges();
        if (dirty > 0)
        {
            builder.OpenComponent<BbAlert>(0);
            builder.AddComponentParameter(1, "Variant", AlertVariant.Warning);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(description =>
                {
                    description.AddContent(0, "This project has ");
                    description.AddContent(1, Count(dirty, "uncommitted change", "uncommitted changes"));
                    description.AddContent(2, " in Git. Commit them first if you want to be able to undo this update.");
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
        // On Review this shows a failure from applying. Read errors appear on the Choose step
        // instead.
        if (_error is not null)
        {
            builder.OpenComponent<BbAlert>(3);
            builder.AddComponentParameter(4, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(description => description.AddContent(0, _error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Picks the singular form only for exactly one. Count(1, "file is", "files are") gives "1 file
    /// is", and 0 or 3 give "0 files are" or "3 files are".
    /// </summary>
    private static string Count(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    /// One group of the review: a heading with its count and up to 200 paths, then a note for the rest.
    private static RenderFragment Group(ProjectUpdatePlan plan, UpdateChangeKind kind, string title) => builder =>
    {
        // The paths are materialised once, so the heading count, the first 200 and the remainder
        // all come from the same list.
        var paths = plan.Of(kind).Select(change => change.Path).ToList();
        // An empty group renders nothing, with no heading at all.
        if (paths.Count == 0)
        {
            return;
        }
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", $"{title} ({paths.Count})");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenElement(0, "ul");
            section.AddAttribute(1, "class", "flex flex-col gap-0.5 text-xs font-mono text-muted-foreground");
            foreach (var path in paths.Take(ShownPerGroup))
            {
                section.OpenElement(2, "li");
                section.AddAttribute(3, "class", "truncate");
                section.AddAttribute(4, "title", path);
                section.AddContent(5, path);
                section.CloseElement();
            }
            // 200 paths exactly gives no "more" line. 201 gives "and 1 more".
            if (paths.Count > ShownPerGroup)
            {
                section.OpenElement(6, "li");
                section.AddAttribute(7, "class", "font-sans");
                section.AddContent(8, "and ");
                section.AddContent(9, paths.Count - ShownPerGroup);
                section.AddContent(10, " more");
                section.CloseElement();
            }
            section.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// For example, 12 files and 1 deletion read "12 project files, 1 deletion listed".
    /// </summary>
    private static string FoundText(ProjectUpdatePlan plan)
        => $"{Count(plan.FilesInUpdate, "project file", "project files")}, {Count(plan.DeletionsListed, "deletion", "deletions")} listed";

    private string SaveText => _step switch
    {
        UpdateStep.Choose => "Review changes",
        _ => _plan is null ? "Apply" : ApplyLabel(_plan)
    };

    private string? Subtitle => _step switch
    {
        UpdateStep.Choose => "Brings changes from a ZIP file into " + Project.Current?.Name + ".",
        _ => _plan is null ? null : Path.GetFileName(_plan.ArchivePath)
    };

    /// <summary>
    /// Choose needs a finished read. Review needs at least one change, so a plan with zero changes
    /// shows "Nothing to change" and cannot be applied. Applying never allows Save.
    /// </summary>
    private bool CanSave => _step switch
    {
        UpdateStep.Choose => _plan is not null && !_reading,
        UpdateStep.Review => _plan?.Changes?.Count > 0,
        _ => false
    };

    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        // On the Choose step, Save only advances to Review and writes nothing. It returns no
        // errors either way.
        if (_step == UpdateStep.Choose)
        {
            // Without a plan, Save on Choose leaves the step unchanged.
            if (_plan is not null)
            {
                _step = UpdateStep.Review;
            }
            return [];
        }
        await ApplyAsync();
        return [];
    }

    /// <summary>
    /// Zero changes gives "Nothing to change", one gives "Apply 1 change" and 7 give "Apply 7
    /// changes".
    /// </summary>
    private static string ApplyLabel(ProjectUpdatePlan plan) => plan.Changes.Count switch
    {
        0 => "Nothing to change",
        1 => "Apply 1 change",
        var many => "Apply " + many + " changes"
    };

    /// How many changes the project already has, so the review says the update will sit on top of work that is not saved in Git yet.
    private int UncommittedChanges()
    {
        var snapshot = Project.Context?.Git.Snapshot;
        // No open context or a folder that is not a repository counts as zero, so no Git warning
        // is shown.
        return snapshot is { IsRepo: true } ? snapshot.Files.Count : 0;
    }

    /// Offered only where the file picker can show a dialog.
    private Func<string, Task<string?>>? UpdateBrowse => FilePicker.SupportsDialog
        ? _ => FilePicker.PickFileAsync(FileTypeFilter.Zip, InitialDirectory())
        : null;

    /// The folder a zip already named sits in when it exists, otherwise the user's Downloads folder, where a shared update usually lands.
    private string? InitialDirectory()
    {
        // An empty or bare file name gives no usable folder, so the length check falls through to
        // Downloads.
        var folder = Path.GetDirectoryName(_path);
        if (folder is { Length: > 0 } && Directory.Exists(folder))
        {
            return folder;
        }
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Returns null when Downloads does not exist either, so the picker chooses its own start
        // folder.
        return Directory.Exists(downloads) ? downloads : null;
    }

    private async Task ReadAsync(string path)
    {
        // Surrounding spaces and double quotes are removed so a path pasted from a shell or file
        // manager still works. The old plan and error are cleared first, so a failed or empty read
        // never leaves the previous file's plan in place.
        _path = ExpandHome((path ?? "").Trim().Trim('"'));
        _plan = null;
        _error = null;
        var read = ++_reads;
        // An empty path or no open project just resets the screen. There is no error, and Review
        // stays unavailable because there is no plan.
        if (_path.Length == 0 || Project.Current is not { } project)
        {
            return;
        }
        _reading = true;
        // Renders now so the spinner shows and Save is disabled before the await, not only after
        // the read finishes.
        StateHasChanged();
        try
        {
            // The background read gets a local copy, so it uses the path it started with even if
            // _path is reassigned while it runs.
            var archive = _path;
            // Reading runs off the render thread so a large archive does not freeze the UI.
            var plan = await Task.Run(() => ProjectUpdate.Read(archive, project.FullPath));
            // A read that a newer path replaced while it ran drops its plan, error and reading
            // flag alike, so neither its plan nor an enabled Save lands under the newer path.
            if (read == _reads)
            {
                _plan = plan;
            }
        }
        catch (ProjectUpdateException exception)
        {
            if (read == _reads)
            {
                _error = exception.Message;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (read == _reads)
            {
                _error = "The update could not be read: " + exception.Message;
            }
        }
        finally
        {
            // _reading is cleared on success and on the caught failures alike. Otherwise CanSave
            // would stay false for good. Only the newest read clears it.
            if (read == _reads)
            {
                _reading = false;
            }
        }
    }

    /// <summary>
    /// Only a leading "~/" is expanded, for example "~/Downloads/u.zip" becomes
    /// "&lt;profile&gt;/Downloads/u.zip". A bare "~" or "~name/..." is passed on unchanged.
    /// </summary>
    private static string ExpandHome(string path) => path.StartsWith("~/", StringComparison.Ordinal)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
        : path;

    private async Task ApplyAsync()
    {
        if (_plan is not { } plan)
        {
            return;
        }
        // While Applying, the Back button is disabled, CanSave is false and CloseAsync does
        // nothing, so the plan cannot be cleared or reapplied mid-write.
        _step = UpdateStep.Applying;
        _error = null;
        try
        {
            await Task.Run(() => ProjectUpdate.ApplyAsync(plan));
            Toast.Success($"{plan.Count(UpdateChangeKind.Added)} added, {plan.Count(UpdateChangeKind.Changed)} changed, {plan.Count(UpdateChangeKind.Deleted)} deleted", "Update applied");
            // The step must leave Applying before CloseAsync, because CloseAsync returns early
            // while Applying and the dialog would stay open.
            _step = UpdateStep.Choose;
            await CloseAsync();
        }
        catch (ProjectUpdateException exception)
        {
            _error = exception.Message;
            // Both failure paths return to Review with the same plan, so the user can read the
            // error and retry.
            _step = UpdateStep.Review;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nothing is rolled back, so the message tells the user that files written before the
            // error keep their new content.
            _error = "The update stopped part-way: " + exception.Message + " Files written before the error stay changed.";
            _step = UpdateStep.Review;
        }
    }

    private async Task CloseAsync()
    {
        // Cancel is ignored while an update is being written.
        if (_step == UpdateStep.Applying)
        {
            return;
        }
        // Everything is reset before the dialog reports closing, so a reused instance starts again
        // at an empty Choose step.
        _step = UpdateStep.Choose;
        _plan = null;
        _error = null;
        _path = string.Empty;
        await OnClose.InvokeAsync();
    }
}
