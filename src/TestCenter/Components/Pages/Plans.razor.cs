using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Plans;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Components.Plans;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.Devices.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Pages;

// Test plans module, list-detail layout: the plan list on one side, and the plan editor or a
// plan's triggers in the detail pane.
[Route("/plans")]
public partial class Plans : ComponentBase, IDisposable
{
    [Parameter]
    [SupplyParameterFromQuery(Name = "open")]
    public string? OpenPath { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "new")]
    public bool? CreateNew { get; set; }

    [Inject]
    private PlanService PlanSvc { get; set; } = default!;

    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    [Inject]
    private ProjectTriggers Triggers { get; set; } = default!;

    [Inject]
    private ToastService ToastService { get; set; } = default!;

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private ProjectManager Project { get; set; } = default!;

    /// <summary>
    /// Requires an open project. The null-forgiving access throws when Project.Current is null, and
    /// so do Root and InfoFor.
    /// </summary>
    private string PlansDirPath => Path.Combine(Project.Current!.FullPath, "plans");

    private bool _dialogOpen;
    private string? _dialogStem;
    private bool _scheduleOpen;
    private File? _scheduleFor;
    private string? _scheduleStem;
    private PlanEditor? _editor;
    private ListDetail? _list;
    private Revision? _openedRevision;
    private readonly LoopHandlers _loop = new();

    // (LastWriteTimeUtc, parsed summary or error) per stem. Keyed by stem only. Invalidated when
    // the project or the device profiles change, and self-checked against the plan file's own
    // mtime, because not every path goes through the project tree.
    private readonly Dictionary<string, (DateTime Mtime, PlanInfo Info)> _infoCache = new(StringComparer.Ordinal);

    // The row summary is derived from the parsed plan without launching it.
    private sealed record PlanInfo(int TestCount, int DeviceCount, int MissingDevices, string? Error, string? DeviceName = null);

    private static readonly RenderFragment PageTitleContent = builder => builder.AddContent(2, "Test Plans");

    protected override void OnInitialized()
    {
        Project.Changed += InvalidateRows;
        DeviceProfiles.Changed += InvalidateRows;
        Triggers.Changed += OnTriggersChanged;
    }

    public void Dispose()
    {
        // Detaches exactly the handlers attached in OnInitialized, so the services' events stop
        // calling into a disposed page.
        Project.Changed -= InvalidateRows;
        DeviceProfiles.Changed -= InvalidateRows;
        Triggers.Changed -= OnTriggersChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // The extension check is ordinal and case-sensitive, so only ".yaml" opens anything; any
        // other value is ignored. Clearing it marks the query value as consumed by this pass.
        if (OpenPath is { } path && Path.GetExtension(path) == ".yaml" && Project.Current is not null)
        {
            OpenPath = null;
            await OpenEditDialogAsync(Path.GetFileNameWithoutExtension(path));
        }
        // Only acted on with a project open; otherwise CreateNew stays set, so a later parameter
        // pass can still pick it up.
        if (CreateNew == true && Project.Current is not null)
        {
            CreateNew = null;
            await OpenCreateDialogAsync();
        }
    }

    // A trigger change should refresh the rows' badges even when the surface isn't being saved
    // through this page (e.g. created elsewhere). InvokeAsync, since Changed isn't guaranteed to
    // fire on this component's dispatcher.
    private void OnTriggersChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The kind "plan" and the forward-slash path "plans/{stem}.yaml" must match how triggers are
    /// recorded. The same path shape is used to find the file at 320.
    /// </summary>
    private (bool Schedule, bool Email, bool Folder) ActiveTriggerTypesFor(string stem)
        => Triggers.ActiveTypesFor("plan", $"plans/{stem}.yaml");

    /// <summary>
    /// The cache is cleared on the component's dispatcher, so it can't change while InfoFor is
    /// running during a render.
    /// </summary>
    private void InvalidateRows() => InvokeAsync(() => { _infoCache.Clear(); StateHasChanged(); });

    // The one key for "what detail view is open, if any" — the editor and the triggers page
    // share the detail pane, so SwitchDetailAsync asks before discarding unsaved editor changes.
    private string? OpenKey => _dialogOpen ? (_dialogStem is null ? "new" : $"plan:{_dialogStem}")
        : _scheduleOpen ? $"triggers:{_scheduleStem}"
        : null;

    private bool EditorHasUnsavedChanges() => _dialogOpen && (_editor?.HasUnsavedChanges ?? false);

    // Tries to move the detail pane to key/open, going through the list when mounted so any
    // unsaved editor changes get their confirm first; un-mounted there's nothing to lose, so
    // just open directly.
    private Task SwitchDetailAsync(string key, Action open)
    {
        if (_list is null)
        {
            open();
            return Task.CompletedTask;
        }
        // When the list is mounted, open runs only through this callback, after the list has dealt
        // with any unsaved editor changes.
        return _list.OpenAsync(key, EventCallback.Factory.Create(this, open));
    }

    // Opened from `?new=true` or "New test plan" — create a new plan.
    private Task OpenCreateDialogAsync() => SwitchDetailAsync("new", () =>
    {
        _scheduleOpen = false;
        _dialogStem = null;
        _dialogOpen = true;
    });

    // Opened from `?open={stem}.yaml`, a row, or a row's Edit menu item — edit that plan.
    private Task OpenEditDialogAsync(string stem)
    {
        // An unparseable plan can't be edited here. The toast is shown and the detail pane is left
        // as it was.
        var info = InfoFor(stem);
        if (info.Error is not null)
        {
            ToastService.Error(info.Error, "Couldn't read this plan");
            return Task.CompletedTask;
        }
        // These keys ("new", "plan:{stem}", "triggers:{stem}") must match the strings OpenKey
        // builds, or the list can't tell which view is open.
        return SwitchDetailAsync($"plan:{stem}", () =>
        {
            _scheduleOpen = false;
            _dialogStem = stem;
            // The revision seen when the editor opens is passed to SaveAsync. A save after the
            // file changed on disk then ends in StaleRevisionException instead of silently
            // replacing it.
            _openedRevision = PlanService.RevisionOf(Root, stem);
            _dialogOpen = true;
        });
    }

    /// <summary>
    /// Highlights at most one row; the new-plan editor highlights none.
    /// </summary>
    private bool IsOpenBeside(string stem)
        => (_dialogOpen && _dialogStem == stem) || (_scheduleOpen && _scheduleStem == stem);

    private async Task HandleDialogSubmitAsync((string Stem, TestPlan Plan) result)
    {
        var oldStem = _dialogStem;
        // Checked again at submit, independently of the live NameProblem feedback. The editor
        // stays open with its contents on this or any save failure.
        if (NameTaken(oldStem, result.Stem))
        {
            ToastService.Error($"A plan named '{result.Stem}' already exists.",
                oldStem is null ? "Couldn't create plan" : "Couldn't rename plan");
            return;
        }
        if (!await TrySaveAsync(oldStem, result.Stem, result.Plan))
        {
            return;
        }
        // Dropped so the next render re-reads the saved plan rather than relying on the mtime
        // comparison alone.
        _infoCache.Remove(result.Stem);
        ToastService.Success(oldStem is null ? $"Created plan '{result.Stem}'." : $"Saved plan '{result.Stem}'.");
        if (oldStem is null)
        {
            await ReportPlanCreatedAsync();
        }
    }

    private async Task<bool> TrySaveAsync(string? oldStem, string stem, TestPlan plan, bool overwrite = false)
    {
        try
        {
            await PlanSvc.SaveAsync(Root, oldStem, stem, plan, overwrite ? null : _openedRevision, default);
            return true;
        }
        catch (ProjectOperationException ex) when (ex.Refusal == ProjectRefusal.ChangedSinceRead)
        {
            // Keeps the submitted plan, so Overwrite can save exactly that snapshot again with
            // overwrite: true, and Reload can discard it.
            _diskConflict = (oldStem, stem, plan);
            ToastService.Warning(ex.Message, "This plan changed on disk");
            return false;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't save plan");
            return false;
        }
    }

    private (string? OldStem, string Stem, TestPlan Plan)? _diskConflict;

    private async Task OverwritePlanAsync()
    {
        if (_diskConflict is not { } conflict)
        {
            return;
        }

        // Cleared before the retry so the conflict dialog closes. A retry that hits the stale path
        // again sets it anew inside TrySaveAsync.
        _diskConflict = null;
        if (!await TrySaveAsync(conflict.OldStem, conflict.Stem, conflict.Plan, overwrite: true))
        {
            return;
        }
        _infoCache.Remove(conflict.Stem);
        ToastService.Success($"Saved plan '{conflict.Stem}'.");
    }

    // Closes the conflict dialog and re-opens the editor from a freshly-loaded plan: everything
    // left in the open dialog is the snapshot of the conflicted save, not the disk.
    private Task ReloadPlanAsync()
    {
        // Reload needs an existing stem, so a conflict on a brand-new plan (OldStem null) does
        // nothing here. On a rename it reopens the old stem, not the new name.
        if (_diskConflict is not { OldStem: { } stem })
        {
            return Task.CompletedTask;
        }
        _diskConflict = null;
        _infoCache.Remove(stem);
        // Closing first makes OpenKey stop naming the conflicted editor and makes
        // EditorHasUnsavedChanges false. Its snapshot is therefore not offered for a discard
        // confirm.
        _dialogOpen = false;
        return OpenEditDialogAsync(stem);
    }

    private void DismissDiskConflict() => _diskConflict = null;

    private async Task ReportPlanCreatedAsync()
    {
        var milestones = Sp.GetService<IOnboardingMilestones>();
        if (milestones is null)
        {
            return;
        }
        // Onboarding is optional (GetService may return null), and its failures are swallowed so
        // they never turn a successful create into an error.
        try { await milestones.TestPlanCreatedAsync(); }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { }
    }

    private bool NameTaken(string? oldStem, string newStem)
        => PlanService.NameTaken(Root, oldStem, newStem);

    private ProjectRoot Root => ProjectRoot.Of(Project.Current!.FullPath);

    private void StartRun(string stem)
    {
        // Any test of the plan with unsaved changes routes through the confirm first; with none,
        // the run starts directly.
        var unsaved = UnsavedPlanTests(stem);
        if (unsaved.Count > 0)
        {
            _runConfirm = new PlanRunConfirm(stem, unsaved);
            return;
        }
        RunPlan(stem);
    }

    private void RunPlan(string stem) => Nav.NavigateTo($"/runs?plan={Uri.EscapeDataString(stem)}");

    private List<string> UnsavedPlanTests(string stem)
        => Project.Current is null ? [] : PlanService.UnsavedTests(Root, stem).ToList();

    // "Run plan" confirmation, shown when tests of the plan have unsaved changes.
    private PlanRunConfirm? _runConfirm;

    private void RunConfirmCancel() => _runConfirm = null;

    private void RunConfirmWithoutSaving()
    {
        if (_runConfirm is not { } rc)
        {
            return;
        }
        // Cleared before acting so the confirm closes whether or not the run proceeds.
        _runConfirm = null;
        RunPlan(rc.Stem);
    }

    private async Task RunConfirmSaveAndRunAsync()
    {
        if (_runConfirm is not { } rc)
        {
            return;
        }
        _runConfirm = null;
        // The drafts are saved before navigating. If SaveDraftsAsync throws, no run starts and the
        // confirm is already gone.
        await PlanService.SaveDraftsAsync(rc.UnsavedTests);
        RunPlan(rc.Stem);
    }

    private sealed record PlanRunConfirm(string Stem, IReadOnlyList<string> UnsavedTests)
    {
        public int Count => UnsavedTests.Count;
    }

    private Task OpenScheduleAsync(string stem)
        => SwitchDetailAsync($"triggers:{stem}", () =>
        {
            _dialogOpen = false;
            _scheduleStem = stem;
            // Null when the current project isn't a Folder or the file isn't in its tree.
            // TriggerPage then receives a null TargetFile.
            _scheduleFor = (Project.Current as Folder)
                ?.Find($"plans/{stem}.yaml") as File;
            _scheduleOpen = true;
        });
    private string? _deleteConfirmStem;

    private void AskDelete(string stem) => _deleteConfirmStem = stem;

    private void CancelDelete() => _deleteConfirmStem = null;

    private Task DeleteConfirmedAsync()
    {
        if (_deleteConfirmStem is not { } stem)
        {
            return Task.CompletedTask;
        }
        return DeleteAsync(stem);
    }

    // Every failure surfaces as an error toast. _deleteConfirmStem is cleared first, so a stray
    // second Confirm can't re-enter.
    private async Task DeleteAsync(string stem)
    {
        _deleteConfirmStem = null;
        try
        {
            await PlanSvc.DeleteAsync(Root, stem, expected: null, default);
            // A failure in RefreshAsync lands in the same catch, after the file has already been
            // deleted, and shows as "Couldn't delete plan".
            _infoCache.Remove(stem);
            if (Project.Current is { } project)
            {
                await project.RefreshAsync();
            }
            ToastService.Success($"Deleted plan '{stem}'.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ProjectOperationException)
        {
            ToastService.Error(ex.Message, "Couldn't delete plan");
        }
    }

    private PlanInfo InfoFor(string stem)
    {
        DateTime mtime;
        try { mtime = System.IO.File.GetLastWriteTimeUtc(TestPlan.PathFor(PlansDirPath, stem)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { mtime = default; }

        // A hit needs the stored mtime to equal the current one, so an edit made outside the
        // project tree still forces a re-parse. A missing file doesn't throw here:
        // GetLastWriteTimeUtc returns its fixed 1601-01-01 value, and a cached error stored under
        // that value is reused until the file reappears or the cache is cleared.
        if (_infoCache.TryGetValue(stem, out var cached) && cached.Mtime == mtime)
        {
            return cached.Info;
        }

        PlanInfo info;
        try
        {
            var plan = TestPlan.LoadByStem(PlansDirPath, stem);
            var firstRef = plan.Devices.FirstOrDefault();
            // TestCount comes from the expanded plan, while DeviceCount is the raw id list.
            // DeviceName is the first device's profile name, or its bare id when no profile
            // matches, or null when the list is empty. For ["a", "b"] with no profile "a", that
            // gives 2 devices, 1 missing, name "a".
            info = new PlanInfo(
                plan.Expand(Project.Current!.FullPath).TestFiles.Count,
                plan.Devices.Count,
                plan.Devices.Count(id => DeviceProfiles.FindById(id) is null),
                Error: null,
                DeviceName: firstRef is null ? null : DeviceProfiles.FindById(firstRef)?.Name ?? firstRef);
        }
        catch (Exception ex) when (ex is TestPlanException or FileNotFoundException or IOException)
        {
            // Unparseable or unreadable — shown on this row (with an "invalid yaml" marker) rather
            // than blocking the whole list.
            info = new PlanInfo(0, 0, 0, ex.Message);
        }
        // Errors are cached too, so a broken file isn't re-parsed on every render; it is read
        // again only when its mtime changes or the cache is cleared.
        _infoCache[stem] = (mtime, info);
        return info;
    }

    // Why this plan can't run right now, or null when it can.
    private static string? RowProblem(PlanInfo info)
    {
        // The order matters: an error row is built as (0, 0, 0, error), so without this check
        // first it would read "no tests selected".
        if (info.Error is not null)
        {
            return "invalid yaml";
        }
        if (info.TestCount == 0)
        {
            return "no tests selected";
        }
        if (info.DeviceCount == 0)
        {
            return "no device selected";
        }
        // Only when every listed device is missing. With devices ["a", "b"] and only "b" known,
        // MissingDevices is 1 of 2, and the plan still counts as runnable.
        if (info.MissingDevices == info.DeviceCount)
        {
            return "device missing";
        }
        return null;
    }

    // Existence only; format validity and the selection states are judged when the plan is loaded
    // (InfoFor), and reported where selection happens.
    private IReadOnlyList<string> PlanStems
        => Project.Current is null ? [] : TestPlan.AvailableStems(PlansDirPath);

    private static string RowSummary(PlanInfo info)
    {
        if (info.Error is not null)
        {
            return "invalid yaml";
        }

        // Singular only for exactly 1: 0 gives "0 tests", 1 gives "1 test". A plan without devices
        // reads "no device".
        var noun = info.TestCount == 1 ? "test" : "tests";
        return $"{info.TestCount} {noun} · {info.DeviceName ?? "no device"}";
    }

    /// <summary>
    /// Throws InvalidCastException if the captured reference isn't a ListDetail.
    /// </summary>
    private void CaptureList(object value) => _list = (ListDetail)value;

    // Detail pane: the plan editor when a plan is being created or edited, otherwise the plan's
    // triggers.
    private void RenderDetail(RenderTreeBuilder builder)
    {
        if (_dialogOpen)
        {
            builder.OpenComponent<PlanEditor>(9);
            builder.AddComponentParameter(10, "Stem", _dialogStem);
            builder.AddComponentParameter(11, "OnSubmit",
                EventCallback.Factory.Create<(string, TestPlan)>(this, HandleDialogSubmitAsync));
            // Passing _dialogStem as the old stem keeps the plan's current name from being
            // reported as taken.
            builder.AddComponentParameter(12, "NameProblem", (Func<string, string?>)(stem =>
                NameTaken(_dialogStem, stem) ? $"A plan named '{stem}' already exists." : null));
            builder.AddComponentParameter(13, "Open", _dialogOpen);
            builder.AddComponentParameter(14, "OpenChanged",
                EventCallback.Factory.Create<bool>(this, open => { _dialogOpen = open; }));
            // Keyed by stem, so switching to another plan builds a fresh PlanEditor instead of
            // carrying over the previous plan's state. The new-plan editor uses "".
            builder.SetKey(_dialogStem ?? "");
            builder.AddComponentReferenceCapture(15, editor => _editor = (PlanEditor)editor);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<TriggerPage>(16);
        builder.AddComponentParameter(17, "TargetFile", _scheduleFor);
        builder.AddComponentParameter(18, "TargetIsPlan", true);
        builder.AddComponentParameter(19, "OnClose", EventCallback.Factory.Create(this, () => { _scheduleOpen = false; }));
        // Same reason: each plan's triggers get their own TriggerPage instance.
        builder.SetKey(_scheduleStem);
        builder.CloseComponent();
    }

    // List pane: header with the create action, then one row per plan with its summary, problem or
    // trigger badges, and the run / edit / triggers / delete actions.
    private void RenderList(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position, and Blazor's diff depends on
        // them. Keep each one unique within its builder and never compute them.
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "h-full overflow-y-auto");
        builder.OpenComponent<PageColumn>(23);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(column =>
        {
            column.OpenComponent<PageHeader>(25);
            column.AddComponentParameter(26, "Title", "Test Plans");
            column.AddComponentParameter(27, "Description", "A plan is an explicit selection: which tests run, on which device. It is saved in plans/ and versioned with your testware.");
            column.AddAttribute(28, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(29);
                actions.AddComponentParameter(30, "Variant", ButtonVariant.Default);
                actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialogAsync));
                actions.AddAttribute(32, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(33);
                    content.AddComponentParameter(34, "Name", "plus");
                    content.AddComponentParameter(35, "Size", 14);
                    content.CloseComponent();
                    content.AddMarkupContent(36, "New test plan");
                }));
                actions.CloseComponent();
            }));
            column.CloseComponent();

            column.OpenComponent<ItemList>(38);
            column.AddComponentParameter(39, "IsEmpty", PlanStems.Count == 0);
            column.AddComponentParameter(40, "AriaLabel", "Test plans");
            column.AddAttribute(41, "Empty", (RenderFragment)(empty =>
            {
                empty.OpenComponent<BbEmpty>(42);
                empty.AddComponentParameter(43, "Title", "No test plans yet");
                empty.AddComponentParameter(44, "Description", "A plan groups tests and runs them on a device.");
                empty.AddAttribute(45, "ChildContent", (RenderFragment)(emptyContent =>
                {
                    emptyContent.OpenComponent<BbButton>(46);
                    emptyContent.AddComponentParameter(47, "Variant", ButtonVariant.Outline);
                    emptyContent.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialogAsync));
                    emptyContent.AddAttribute(49, "ChildContent", (RenderFragment)(label => label.AddContent(50, "New test plan")));
                    emptyContent.CloseComponent();
                }));
                empty.CloseComponent();
            }));
            column.AddAttribute(51, "ChildContent", (RenderFragment)(rows =>
            {
                foreach (var stem in PlanStems)
                {
                    // Called for every row on every render. When the mtime is unchanged, this
                    // costs one file-time lookup per row.
                    var info = InfoFor(stem);
                    rows.OpenComponent<ItemRow>(52);
                    rows.AddComponentParameter(53, "Icon", "list-todo");
                    rows.AddComponentParameter(54, "Title", stem);
                    rows.AddComponentParameter(55, "Subtitle", RowSummary(info));
                    rows.AddComponentParameter(56, "MonoSubtitle", true);
                    rows.AddComponentParameter(57, "Selected", IsOpenBeside(stem));
                    rows.AddComponentParameter(58, "OnSelect", EventCallback.Factory.Create(this, _loop.For(stem, OpenEditDialogAsync)));
                    rows.AddAttribute(59, "Status", (RenderFragment)(status => RenderRowStatus(status, stem, info)));
                    rows.AddAttribute(84, "Actions", (RenderFragment)(actions => RenderRowActions(actions, stem, info)));
                    rows.AddAttribute(121, "ChildContent", (RenderFragment)(content =>
                    {
                        if (info.Error is null)
                        {
                            return;
                        }
                        content.OpenComponent<BbAlert>(122);
                        content.AddComponentParameter(123, "Variant", AlertVariant.Warning);
                        content.AddAttribute(124, "ChildContent", (RenderFragment)(alert =>
                        {
                            alert.OpenComponent<BbAlertDescription>(125);
                            alert.AddAttribute(126, "ChildContent", (RenderFragment)(description =>
                            {
                                description.AddContent(127, info.Error);
                                description.AddMarkupContent(128, " — fix the file in an external editor, or delete it and create the plan again.");
                            }));
                            alert.CloseComponent();
                        }));
                        content.CloseComponent();
                    }));
                    rows.CloseComponent();
                }
            }));
            column.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    // A row's status: its run problem if it has one, otherwise badges for its active triggers.
    private void RenderRowStatus(RenderTreeBuilder builder, string stem, PlanInfo info)
    {
        var problem = RowProblem(info);
        if (problem is not null)
        {
            builder.OpenComponent<StatusMarker>(60);
            builder.AddComponentParameter(61, "Tone", StatusTone.Warning);
            builder.AddComponentParameter(62, "Label", problem);
            builder.AddComponentParameter(63, "title", problem);
            builder.CloseComponent();
            return;
        }

        var (schedule, email, folder) = ActiveTriggerTypesFor(stem);
        if (!schedule && !email && !folder)
        {
            return;
        }
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
        if (schedule)
        {
            builder.OpenComponent<LucideIcon>(66);
            builder.AddComponentParameter(67, "Name", "alarm-clock");
            builder.AddComponentParameter(68, "Size", 12);
            builder.AddComponentParameter(69, "Class", "shrink-0");
            builder.CloseComponent();
            builder.AddMarkupContent(71, "<span title=\"This plan has a schedule. Edit it under Triggers in the Run menu.\">Schedule</span>");
        }
        if (email)
        {
            builder.OpenComponent<LucideIcon>(72);
            builder.AddComponentParameter(73, "Name", "mail");
            builder.AddComponentParameter(74, "Size", 12);
            builder.AddComponentParameter(75, "Class", "shrink-0");
            builder.CloseComponent();
            builder.AddMarkupContent(77, "<span title=\"This plan has an email trigger. Edit it under Triggers in the Run menu.\">Email trigger</span>");
        }
        if (folder)
        {
            builder.OpenComponent<LucideIcon>(78);
            builder.AddComponentParameter(79, "Name", "folder-search");
            builder.AddComponentParameter(80, "Size", 12);
            builder.AddComponentParameter(81, "Class", "shrink-0");
            builder.CloseComponent();
            builder.AddMarkupContent(83, "<span title=\"This plan has a file trigger. Edit it under Triggers in the Run menu.\">File trigger</span>");
        }
        builder.CloseElement();
    }

    // A row's actions: Run as the primary button, Edit / Triggers / Delete in its menu.
    private void RenderRowActions(RenderTreeBuilder builder, string stem, PlanInfo info)
    {
        builder.OpenComponent<SplitButton>(85);
        builder.AddComponentParameter(86, "PrimaryLabel", "Run");
        builder.AddComponentParameter(87, "PrimaryIcon", "play");
        builder.AddComponentParameter(88, "PrimaryDisabled", RowProblem(info) is not null);
        // This title is only used when RowProblem is null, which implies DeviceCount > 0.
        // DeviceName is therefore non-null here.
        builder.AddComponentParameter(89, "PrimaryTitle", RowProblem(info) ?? $"Run this plan on {info.DeviceName}");
        builder.AddComponentParameter(90, "PrimaryAriaLabel", $"Run test plan {stem}");
        builder.AddComponentParameter(91, "OnPrimary", EventCallback.Factory.Create(this, _loop.For(stem, StartRun)));
        builder.AddComponentParameter(92, "MenuAriaLabel", $"More actions for test plan {stem}");
        builder.AddAttribute(93, "MenuContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<BbDropdownMenuItem>(94);
            menu.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(stem, OpenEditDialogAsync)));
            menu.AddAttribute(96, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<LucideIcon>(97);
                item.AddComponentParameter(98, "Name", "pencil");
                item.AddComponentParameter(99, "Size", 14);
                item.AddComponentParameter(100, "Class", "mr-2");
                item.CloseComponent();
                item.AddMarkupContent(101, "Edit");
            }));
            menu.CloseComponent();

            menu.OpenComponent<BbDropdownMenuItem>(103);
            menu.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(stem, OpenScheduleAsync)));
            menu.AddAttribute(105, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<LucideIcon>(106);
                item.AddComponentParameter(107, "Name", "alarm-clock");
                item.AddComponentParameter(108, "Size", 14);
                item.AddComponentParameter(109, "Class", "mr-2");
                item.CloseComponent();
                item.AddMarkupContent(110, "Triggers");
            }));
            menu.CloseComponent();

            menu.OpenComponent<BbDropdownMenuItem>(112);
            menu.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(stem, AskDelete)));
            menu.AddComponentParameter(114, "Class", "text-destructive");
            menu.AddAttribute(115, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<LucideIcon>(116);
                item.AddComponentParameter(117, "Name", "trash-2");
                item.AddComponentParameter(118, "Size", 14);
                item.AddComponentParameter(119, "Class", "mr-2");
                item.CloseComponent();
                item.AddMarkupContent(120, "Delete");
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // The "Reload" action of the disk-conflict dialog.
    private void RenderReloadButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(141);
        builder.AddComponentParameter(142, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadPlanAsync));
        builder.AddAttribute(144, "ChildContent", (RenderFragment)(content => content.AddContent(145, "Reload")));
        builder.CloseComponent();
    }
}
