using BridaVan.Devices.Services;
using BridaVan.Drivers;
using BridaVan.Operations.Run.Engine;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components;

public partial class ScheduleEditor : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;
    [Inject] private ScheduleBinder Binder { get; set; } = null!;

    /// <summary>When set, fixes the target to this file (single-file hosts like the
    /// test player) and hides the target picker — applies to the add form only.</summary>
    [Parameter] public File? TargetFile { get; set; }

    /// <summary>The file-scoped host targets a plan (over tests by default).</summary>
    [Parameter] public bool TargetIsPlan { get; set; }

    /// <summary>When set together with <see cref="TargetFile"/>, the list shows only
    /// schedules for that target — the right scope on a file host.</summary>
    [Parameter] public bool ScopeToTarget { get; set; }

    /// <summary>Device profile a scheduled test runs on; plans bring their own.</summary>
    private string _profileId = "";

    private string _mode = "daily";
    private DateTime _dailyTime = DateTime.Today.AddHours(9);

    private readonly HashSet<DayOfWeek> _weekdays =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
    ];

    private int _everyMinutes = 60;
    private string _targetPath = "";

    /// <summary>Non-null while editing an existing schedule; the form and the add row
    /// are mutually exclusive.</summary>
    private RunSchedule? _editing;

    private bool _adding;

    private bool ShowForm => _adding || _editing is not null;
    private bool CanCancelForm => _adding || _editing is not null;

    protected override void OnInitialized()
    {
        // Empty when no profiles exist; CanSubmit then blocks tests but not plans.
        _profileId = DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";
    }

    private void BeginAdd()
    {
        // Adding and editing are mutually exclusive.
        _editing = null;
        ResetForm();
        _adding = true;
    }

    private void CancelForm()
    {
        _adding = false;
        _editing = null;
    }

    private void ResetForm()
    {
        _mode = "daily";
        _dailyTime = DateTime.Today.AddHours(9);
        _weekdays.Clear();
        _weekdays.UnionWith(
        [
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
        ]);
        _everyMinutes = 60;
        _profileId = DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";
        _targetPath = "";
    }

    // ---- Form resolution: target, kind and profile, by edit vs. add mode ------------

    /// <summary>The target path the open form binds to: the schedule being edited, the
    /// host's file, or the external target picker.</summary>
    private string? EffectiveTargetPath =>
        _editing?.TargetPath ?? TargetFile?.RelativePath ?? (_targetPath.Length > 0 ? _targetPath : null);

    /// <summary>Whether the open form runs a plan (which carries its own target and
    /// device choice) rather than a test.</summary>
    private bool EffectiveIsPlan => _editing is not null
        ? _editing.Kind == "plan"
        : TargetFile is not null
            ? TargetIsPlan
            : _targetPath.StartsWith("plans/", StringComparison.OrdinalIgnoreCase);

    /// <summary>A target is chosen and there is a profile the run can use — the plan's
    /// own, or (for a test) the profile being picked.</summary>
    private bool CanSubmit => EffectiveTargetPath is not null
        && (EffectiveIsPlan || DeviceProfiles.Profiles.Count > 0);

    /// <summary>
    /// Without both ScopeToTarget and TargetFile, the binder's full list is shown; the path match
    /// ignores case.
    /// </summary>
    private IReadOnlyList<RunSchedule> SchedulesShown => ScopeToTarget && TargetFile is { } f
        ? Binder.Schedules
            .Where(s => string.Equals(s.TargetPath, f.RelativePath, StringComparison.OrdinalIgnoreCase))
            .ToList()
        : Binder.Schedules;

    private IReadOnlyList<string> PlanTargets
    {
        get
        {
            var project = Project.Current;
            if (project is null)
            {
                return [];
            }

            // Picker values take the form "plans/{stem}.yaml", so the "plans/" prefix check in
            // EffectiveIsPlan classifies them as plans.
            return TestPlan.AvailableStems(Path.Combine(project.FullPath, "plans"))
                .Select(stem => $"plans/{stem}.yaml")
                .ToList();
        }
    }

    private IReadOnlyList<string> TestTargets
    {
        get
        {
            var project = Project.Current;
            return project is null ? [] : CollectTests(project.Tests).ToList();
        }
    }

    /// <summary>Runnable tests in the tree, depth-first, project-relative.</summary>
    private static IEnumerable<string> CollectTests(Folder folder)
    {
        foreach (var node in folder.Nodes)
        {
            // Special stems are skipped even with a test extension.
            if (node is File file
                && TestTree.TestExtensions.Contains(Path.GetExtension(file.Name))
                && !TestTree.SpecialStems.Contains(Path.GetFileNameWithoutExtension(file.Name)))
            {
                yield return file.RelativePath;
            }
            else if (node is Folder child)
            {
                foreach (var path in CollectTests(child))
                {
                    yield return path;
                }
            }
        }
    }

    private void ToggleDay(DayOfWeek day)
    {
        // Remove returns false when the day was absent, so one call toggles it.
        if (!_weekdays.Remove(day))
        {
            _weekdays.Add(day);
        }
    }

    private static readonly DayOfWeek[] AllDays =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    // ---- Actions --------------------------------------------------------------------

    private async Task AddAsync()
    {
        if (EffectiveTargetPath is not { } targetPath)
        {
            return;
        }

        // Read once so Kind and ProfileId agree; resetting _targetPath below would change
        // EffectiveIsPlan for a picked target.
        var isPlan = EffectiveIsPlan;
        RunSchedule? added = null;
        try
        {
            // The schedule joins Binder.Schedules before saving; a failed save takes it out again and
            // keeps the add form open.
            Binder.Schedules.Add(added = new RunSchedule
            {
                TargetPath = targetPath,
                // A plan brings its own device config, so it is never stamped with a
                // profile here.
                Kind = isPlan ? "plan" : "test",
                ProfileId = isPlan ? "" : _profileId,
                Mode = _mode,
                DailyTime = _dailyTime.ToString("HH:mm"),
                Weekdays = [.. _weekdays],
                EveryMinutes = Math.Clamp(_everyMinutes, 5, 1440),
            });
            await Binder.SaveAsync();
            Toast.Success("Schedule added.");
            // The next add starts with no picked target.
            _targetPath = "";
            _adding = false;
        }
        catch (Exception ex)
        {
            if (added is not null)
            {
                Binder.Schedules.Remove(added);
            }

            Toast.Error(ex.Message, "Couldn't save schedule");
        }
    }

    /// <summary>Loads a schedule into the form; saving edits it in place.</summary>
    private void StartEdit(RunSchedule schedule)
    {
        // Target and kind come from the schedule and can't be edited; other fields apply only on
        // save.
        _editing = schedule;
        _mode = schedule.Mode;
        // A plan's empty ProfileId falls back to the first profile so the picker has a value;
        // saving blanks it again for plans.
        _profileId = schedule.ProfileId.Length > 0
            ? schedule.ProfileId
            : DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";
        _everyMinutes = schedule.EveryMinutes;
        _weekdays.Clear();
        _weekdays.UnionWith(schedule.Weekdays);
        // Only the time of day matters; unparseable text falls back to 09:00.
        _dailyTime = TimeSpan.TryParse(schedule.DailyTime, out var t)
            ? DateTime.Today.Add(t)
            : DateTime.Today.AddHours(9);
    }

    private async Task SaveEditAsync()
    {
        if (_editing is not { } schedule)
        {
            return;
        }

        schedule.Mode = _mode;
        // A plan brings its own device config and never runs on a profile.
        schedule.ProfileId = schedule.Kind == "plan" ? "" : _profileId;
        schedule.DailyTime = _dailyTime.ToString("HH:mm");
        schedule.Weekdays = [.. _weekdays];
        schedule.EveryMinutes = Math.Clamp(_everyMinutes, 5, 1440);
        // Cleared before the await, so the form closes whether or not the save succeeds; the
        // schedule is already changed in memory.
        _editing = null;

        try
        {
            await Binder.SaveAsync();
            Toast.Success("Schedule updated.");
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message, "Couldn't save schedule");
        }
    }

    private async Task ToggleEnabledAsync(RunSchedule schedule, bool enabled)
    {
        // Changed before saving; a failed save keeps the new value in memory.
        schedule.Enabled = enabled;
        try
        {
            await Binder.SaveAsync();
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message, "Couldn't save schedule");
        }
    }

    private async Task DeleteAsync(RunSchedule schedule)
    {
        Binder.Schedules.Remove(schedule);
        // Closes the form if it was editing the removed schedule.
        if (ReferenceEquals(_editing, schedule))
        {
            _editing = null;
        }

        try
        {
            await Binder.SaveAsync();
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message, "Couldn't save schedule");
        }
    }
}
