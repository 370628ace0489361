using System.Globalization;
using System.IO;
using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Projects.Triggers;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components;

public sealed partial class TriggerEditor
{
    /// <summary>The file the focused site offers a trigger for — null on the project-wide page.</summary>
    [Parameter] public File? TargetFile { get; set; }

    /// <summary>Whether <see cref="TargetFile"/> is a test plan (the device lives in the plan then).</summary>
    [Parameter] public bool TargetIsPlan { get; set; }

    /// <summary>Limits the list to the shown file — the project-wide page sets this to false.</summary>
    [Parameter] public bool ScopeToTarget { get; set; }

    private const string DailyMode = "daily";
    private const string IntervalMode = "interval";

    // The form's per-type slice (`trigger-*` DOM ids). Wiped after every add or save.
    private string _type = "clock";
    private string _profileId = "";
    private string _mode = DailyMode;
    private TimeOnly _dailyTime = new(9, 0);
    private readonly HashSet<DayOfWeek> _weekdays =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    private int _everyMinutes = 60;
    private string _integrationId = "";
    private MatchCombinator _combinator;
    private readonly List<ConditionDraft> _conditions = [];
    private readonly List<WatchedPath> _watched = [];
    private string _manualPath = "";
    private string _targetPath = "";
    private FileWatchMatch _watchMatch;
    private Trigger? _editing;
    private readonly LoopHandlers _loop = new();
    private static readonly DayOfWeek[] AllDays =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
         DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];
    private static readonly EmailField[] AllFields = Enum.GetValues<EmailField>();
    private static readonly EmailOperator[] AllOperators = Enum.GetValues<EmailOperator>();

    private static readonly IReadOnlyList<Choice<FileWatchMatch>> WatchMatchChoices =
    [
        new(FileWatchMatch.Any, "Any watched file or folder changes"),
        new(FileWatchMatch.All, "All watched files and folders have changed"),
    ];

    private static readonly IReadOnlyList<Choice<DayOfWeek>> DayChoices =
        [.. AllDays.Select(d => new Choice<DayOfWeek>(d, d.ToString()[..2], null, d.ToString()))];

    private async Task SubmitAsync()
    {
        if (_editing is null) await AddAsync();
        else await SaveEditAsync();
    }

    protected override void OnInitialized() =>
        _profileId = DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";

    private void RemoveCondition(ConditionDraft condition) => _conditions.Remove(condition);

    // LoopHandlers adapters for the three condition controls: they take the row's draft up front.
    private static void SetField(ConditionDraft condition, EmailField field) => condition.Field = field;

    private static void SetOperator(ConditionDraft condition, EmailOperator op) => condition.Operator = op;

    private static void SetValue(ConditionDraft condition, string? value) => condition.Value = value ?? "";

    private void CancelForm()
    {
        _editing = null;
        ResetForm();
    }

    // While editing, Escape backs out of the edit and goes no further than the form.
    // (The add form has nothing to discard.)
    private void OnFormKeyDown(KeyboardEventArgs e)
    {
        // Only Escape during an edit is handled here. On the add form the key is left alone.
        if (e.Key == "Escape" && _editing is not null) CancelForm();
    }

    private void ResetForm()
    {
        _type = "clock";
        _mode = DailyMode;
        _dailyTime = new TimeOnly(9, 0);
        _weekdays.Clear();
        _weekdays.UnionWith([DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday]);
        _everyMinutes = 60;
        // The defaults for the profile and the mailbox are taken again on each reset, so a profile
        // or mailbox added later becomes the new default.
        _profileId = DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";
        _targetPath = "";
        _integrationId = GetMailboxes().FirstOrDefault()?.Id ?? "";
        _combinator = MatchCombinator.All;
        _conditions.Clear();
        _watched.Clear();
        _watchMatch = FileWatchMatch.Any;
        _manualPath = "";
    }

    /// <summary>
    /// The order of the checks matters. An edit keeps its own target, then the focused file is
    /// used, then the picked path. An empty pick gives null, which keeps CanSubmit false.
    /// </summary>
    private string? EffectiveTargetPath =>
        _editing?.TargetPath ?? TargetFile?.RelativePath ?? (_targetPath.Length > 0 ? _targetPath : null);

    /// <summary>
    /// Whether the target is a plan: the edited trigger's kind, the focused site, then the picked path.
    /// </summary>
    private bool EffectiveIsPlan => _editing is not null ? _editing.Kind == "plan"
        : TargetFile is not null ? TargetIsPlan
        : _targetPath.StartsWith("plans/", StringComparison.OrdinalIgnoreCase);

    // A test has its device profile chosen here; a plan's device is inside the plan. An email
    // trigger additionally needs a mailbox, and no condition left without a value.
    private bool EmailReady => _type != "email"
                                 || (GetMailboxes().Count > 0 && _integrationId.Length > 0 && !HasEmptyCondition);

    /// <summary>A file-watch trigger additionally needs at least one watched file or folder.</summary>
    private bool FilesReady => _type != "files" || _watched.Count > 0;

    /// <summary>Is the trigger being edited a file-watch one with nothing watched?</summary>
    private bool EditingWithNothingWatched => _editing is FileWatchTrigger && _type == "files" && _watched.Count == 0;

    /// <summary>Every watched entry paused — the trigger is enabled yet watches for nothing.</summary>
    private bool AllWatchedPaused => _type == "files" && _watched.Count > 0 && _watched.TrueForAll(w => !w.Enabled);

    private bool TypeReady => EmailReady && FilesReady;

    /// <summary>
    /// A test needs at least one device profile to run on. A plan does not, because its device is
    /// set inside the plan.
    /// </summary>
    private bool CanSubmit => EffectiveTargetPath is not null
        && (EffectiveIsPlan || DeviceProfiles.Profiles.Count > 0) && TypeReady;

    /// <summary>
    /// Whitespace-only values count as empty. For an email trigger this blocks submit through
    /// EmailReady.
    /// </summary>
    private bool HasEmptyCondition => _conditions.Any(c => string.IsNullOrWhiteSpace(c.Value));

    private IReadOnlyList<Trigger> GetTriggersShown()
    {
        // Only a scoped page with a target file filters the list. Otherwise every trigger in the
        // project is shown.
        if (!ScopeToTarget || TargetFile is not { } target) return Binder.Triggers;

        return [.. Binder.Triggers.Where(t =>
            string.Equals(t.TargetPath, target.RelativePath, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>The enabled email connections a trigger could read — the one project-wide mailbox list.</summary>
    private IReadOnlyList<Integration> GetMailboxes() => Project.Current is not { } project
        ? []
        : [.. IntegrationsConfig.Load(project.FullPath).Integrations
            .Where(i => i is { Enabled: true, Type: IntegrationType.Email })];

    /// <summary>Every plan the project holds, as project-relative paths the run engine resolves.</summary>
    private IReadOnlyList<string> GetPlanTargets() => Project.Current is not { } project
        ? []
        : [.. TestPlan.AvailableStems(Path.Combine(project.FullPath, "plans"))
              .Select(stem => $"plans/{stem}.yaml")];

    /// <summary>Every test the project holds — the same files the Tests page lists.</summary>
    private IReadOnlyList<string> GetTestTargets() => Project.Current is not { } project
        ? []
        : [.. CollectTests(project.Tests)];

    private static IEnumerable<string> CollectTests(Folder folder)
    {
        foreach (var node in folder.Nodes)
        {
            // A file counts as a test when its extension is a test extension and its name is not
            // one of the special stems. Folders are searched recursively.
            if (node is File { Name: var name } file
                && TestTree.TestExtensions.Contains(Path.GetExtension(name))
                && !TestTree.SpecialStems.Contains(Path.GetFileNameWithoutExtension(name)))
            {
                yield return file.RelativePath;
            }
            else if (node is Folder nested)
            {
                foreach (var path in CollectTests(nested)) yield return path;
            }
        }
    }

    private void SetDailyTime(string? text)
    {
        // Seconds are truncated. For example, "09:30:45" is stored as 09:30.
        if (TimeOnly.TryParse(text, CultureInfo.InvariantCulture, out var time))
            _dailyTime = new TimeOnly(time.Hour, time.Minute);
    }

    private void SetEveryMinutes(string? text)
    {
        // Text that does not parse leaves the old value in place. The min of 5 and max of 1440 are
        // set only on the input element and are not checked here.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            _everyMinutes = minutes;
    }

    private static string TypeText(string? type) => type switch
    {
        "email" => "Email — when a matching message arrives",
        "files" => "Files — when a watched file or folder changes",
        _ => "Clock — on a schedule",
    };

    private async Task SetWatchMatchAsync(FileWatchMatch match)
    {
        _watchMatch = match;
        await SaveWatchedEditAsync();
    }

    private static string CadenceText(string? mode) => mode == IntervalMode
        ? "Every N minutes" : "Daily at a time";

    private static string CombinatorText(MatchCombinator combinator) =>
        combinator == MatchCombinator.Any ? "match any" : "match all";

    /// <summary>The display name for a profile id (falls back to the id itself).</summary>
    private string ProfileText(string? id) =>
        DeviceProfiles.Profiles.FirstOrDefault(p => p.Id == id)?.Name ?? id ?? "";

    /// <summary>The display name for a mailbox id (falls back to the id itself).</summary>
    private string MailboxText(string? id) =>
        GetMailboxes().FirstOrDefault(m => m.Id == id) is { } mailbox ? MailboxLabel(mailbox) : id ?? "";

    private void SetDays(IReadOnlyList<DayOfWeek> days)
    {
        _weekdays.Clear();
        _weekdays.UnionWith(days);
    }

    private void AddCondition() => _conditions.Add(new ConditionDraft());

    private static string MailboxLabel(Integration i)
        => string.IsNullOrWhiteSpace(i.DisplayName) ? i.Account.Email : i.DisplayName;

    private static string FieldText(EmailField field) => field switch
    {
        EmailField.From => "From",
        EmailField.Subject => "Subject",
        EmailField.Content => "Content",
        _ => field.ToString(),
    };

    private static string OperatorText(EmailOperator op) => op switch
    {
        EmailOperator.Contains => "contains",
        EmailOperator.DoesNotContain => "does not contain",
        EmailOperator.Is => "is",
        EmailOperator.StartsWith => "starts with",
        EmailOperator.EndsWith => "ends with",
        EmailOperator.Matches => "matches (wildcard)",
        _ => op.ToString(),
    };

    private EmailMatchRule BuildRule() => new(_combinator,
        [.. _conditions.Where(c => !string.IsNullOrWhiteSpace(c.Value))
            .Select(c => new EmailCondition(c.Field, c.Operator, c.Value))]);

    private async Task AddAsync()
    {
        if (EffectiveTargetPath is not { } target) return;
        if (AskFirst(AddAsync)) return;

        var trigger = Form.New(target, EffectiveIsPlan, DateTimeOffset.UtcNow);
        try
        {
            Binder.Add(trigger);
            await Binder.SaveAsync();
            Toast.Success("Trigger added.");
            ResetForm();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Taken out again, so a retry of the still-open form does not add a second copy.
            Binder.RemoveAll(t => ReferenceEquals(t, trigger));
            Toast.Error(ex.Message, "Couldn't save trigger");
        }
    }

    /// <summary>The markup's inputs, gathered into the one rule shared with the devices page.</summary>
    private TriggerForm Form => new()
    {
        Type = _type,
        ProfileId = _profileId,
        Mode = _mode,
        DailyTime = _dailyTime,
        Weekdays = [.. _weekdays],
        EveryMinutes = _everyMinutes,
        IntegrationId = _integrationId,
        Match = BuildRule(),
        Watched = [.. _watched],
        WatchMatch = _watchMatch,
    };

    /// <summary>
    /// Paths are compared case-sensitively only on Linux, where two names that differ only in case
    /// are different paths.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsLinux()
        ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private async Task AddFileAsync()
    {
        try
        {
            if (await FilePicker.PickFileAsync(FileTypeFilter.AnyFile) is { } path)
                await AddWatchedAsync(path, isFolder: false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't open the file dialog");
        }
    }

    private async Task AddFolderAsync()
    {
        try
        {
            if (await FolderPicker.PickFolderAsync("Choose a folder to watch") is { } path)
                await AddWatchedAsync(path, isFolder: true);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't open the folder dialog");
        }
    }

    /// <summary>Adds the path the user typed. A relative one would resolve against the agent's working folder, not the project, so it is refused rather than guessed at.</summary>
    private async Task AddManualPathAsync()
    {
        var path = _manualPath.Trim();
        if (path.Length == 0) return;
        if (!Path.IsPathFullyQualified(path))
        {
            Toast.Info("Enter the full path, starting at the drive or the root folder.");
            return;
        }
        _manualPath = "";
        // A typed path counts as a folder only if that folder exists now. A path that does not
        // exist yet is added as a file.
        await AddWatchedAsync(path, isFolder: Directory.Exists(path));
    }

    private async Task AddWatchedAsync(string path, bool isFolder)
    {
        if (_watched.Exists(w => string.Equals(w.Path, path, PathComparison)))
        {
            Toast.Info($"{path} is already on the list.");
            return;
        }
        _watched.Add(new WatchedPath(path, isFolder, Enabled: true));
        await SaveWatchedEditAsync();
    }

    /// <summary>"Change…": pick a replacement of the same kind — a folder for a folder, a file for a file.</summary>
    private async Task ChangeWatchedAsync(WatchedPath entry)
    {
        try
        {
            var folder = entry.IsFolder;
            var path = folder
                ? await FolderPicker.ChangeFolderAsync(entry.Path, "Choose a folder to watch")
                : await FilePicker.ChangeFileAsync(entry.Path, FileTypeFilter.AnyFile);
            if (path is not null) await ReplaceWatchedAsync(entry, path);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, entry.IsFolder ? "Couldn't open the folder dialog" : "Couldn't open the file dialog");
        }
    }

    /// <summary>
    /// Swaps a watched entry's path in place — its position and enabled state stay put. Refuses a
    /// duplicate, and an unchanged pick is a no-op.
    /// </summary>
    private async Task ReplaceWatchedAsync(WatchedPath entry, string path)
    {
        // Choosing the same path again does nothing, so no save happens and no duplicate message
        // is shown.
        if (string.Equals(path, entry.Path, PathComparison)) return;
        if (_watched.Exists(w => string.Equals(w.Path, path, PathComparison)))
        {
            Toast.Info($"{path} is already on the list.");
            return;
        }
        var index = _watched.IndexOf(entry);
        // The entry can be missing if the list was rebuilt while the dialog was open, for example
        // by a reset or another edit. In that case nothing is changed.
        if (index < 0) return;
        _watched[index] = entry with { Path = path };
        await SaveWatchedEditAsync();
    }

    /// <summary>Switches one watched entry on or off without dropping it from the list.</summary>
    private async Task ToggleWatchedAsync((WatchedPath Entry, bool Enabled) change)
    {
        var index = _watched.IndexOf(change.Entry);
        if (index < 0) return;
        // WatchedPath is replaced with a copy because its Enabled value is set through a
        // with-expression and not changed in place.
        _watched[index] = change.Entry with { Enabled = change.Enabled };
        await SaveWatchedEditAsync();
    }

    private async Task RemoveWatchedAsync(WatchedPath entry)
    {
        // If the entry was already gone, nothing is saved.
        if (!_watched.Remove(entry)) return;
        await SaveWatchedEditAsync();
    }

    /// <summary>
    /// Pushes the open watch list into the trigger it edits. Adding or removing a folder takes
    /// effect the moment the list changes — there is no separate "save the watch list" step —
    /// while the rest of the form is untouched.
    /// </summary>
    private async Task SaveWatchedEditAsync()
    {
        // Only an edit of a file-watch trigger saves as the list changes. On the add form the list
        // is just a draft that Form carries into the new trigger when it is submitted.
        if (_editing is not FileWatchTrigger)
            return;

        // Copy everything the closure needs before handing it to the binder.
        var paths = _watched.ToList();
        var match = _watchMatch;
        // The binder may hand this lambda a newer copy of the trigger than _editing. Only the
        // paths and the match are swapped in; the copy's own profile id is kept, so an external
        // profile change survives. Update returns false when no trigger with this id remains.
        if (!Binder.Update(_editing.Id, t => t is FileWatchTrigger ft ? ft.Retargeted(paths, match, ft.ProfileId) : t))
        {
            Toast.Error("It was deleted in the meantime.", "Couldn't save trigger");
            return;
        }
        try
        {
            await Binder.SaveAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save trigger");
        }
    }

    private void StartEdit(Trigger trigger)
    {
        _editing = trigger;
        // A trigger with no profile id, such as one for a plan, is given the first profile. If
        // there are no profiles it gets an empty id.
        _profileId = trigger.ProfileId.Length > 0
            ? trigger.ProfileId : DeviceProfiles.Profiles.FirstOrDefault()?.Id ?? "";

        // Conditions are always cleared, so rows from an earlier email edit never leak into a
        // different type. The watched list is cleared only in the file-watch branch.
        _conditions.Clear();
        if (trigger is ClockTrigger clock)
        {
            _type = "clock";
            _mode = clock.Mode;
            _everyMinutes = clock.EveryMinutes;
            _weekdays.Clear();
            foreach (var day in clock.Weekdays) _weekdays.Add(day);
            // A stored time that does not parse falls back to 09:00, the same default the form
            // starts with.
            _dailyTime = TimeSpan.TryParse(clock.DailyTime, CultureInfo.InvariantCulture, out var t)
                ? TimeOnly.FromTimeSpan(t) : new TimeOnly(9, 0);
        }
        else if (trigger is EmailTrigger email)
        {
            _type = "email";
            _integrationId = email.IntegrationId;
            _combinator = email.Match.Combinator;
            foreach (var c in email.Match.Conditions)
                _conditions.Add(new ConditionDraft { Field = c.Field, Operator = c.Operator, Value = c.Value });
        }
        else if (trigger is FileWatchTrigger files)
        {
            _type = "files";
            _watchMatch = files.Match;
            _watched.Clear();
            _watched.AddRange(files.Paths);
        }
    }

    private async Task SaveEditAsync()
    {
        if (_editing is not { } editing) return;
        // On a conflict the same method is parked and later run again through
        // OverwriteTriggersAsync. _editing therefore has to stay set until that point.
        if (AskFirst(SaveEditAsync)) return;

        // Cleared before the update so the edit is over whatever happens next, whether the trigger
        // is gone, the save fails or it succeeds. A failed save still ends the edit.
        _editing = null;    // Done with the edit.
        // ApplyForm reads the form fields, so ResetForm must not run until after this call.
        // Otherwise the trigger would be overwritten with the defaults.
        if (!Binder.Update(editing.Id, ApplyForm))
        {
            Toast.Error("It was deleted in the meantime.", "Couldn't save trigger");
            ResetForm();
            return;
        }

        ResetForm();
        try
        {
            await Binder.SaveAsync();
            Toast.Success("Trigger updated.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save trigger");
        }
    }

    private Trigger ApplyForm(Trigger current) => Form.ApplyTo(current, DateTimeOffset.UtcNow);

    private async Task ToggleEnabledAsync(Trigger trigger, bool enabled)
    {
        if (AskFirst(() => ToggleEnabledAsync(trigger, enabled))) return;

        if (!Binder.Update(trigger.Id, t => t.WithEnabled(enabled)))
        {
            Toast.Error("It was deleted in the meantime.", "Couldn't save trigger");
            return;
        }
        try
        {
            await Binder.SaveAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save trigger");
        }
    }

    /// <summary>Opens the confirm dialog for a trigger.</summary>
    private void AskDelete(Trigger trigger) => _pendingDelete = trigger;

    private Trigger? _pendingDelete;

    /// <summary>The write waiting behind the conflict dialog.</summary>
    private Func<Task>? _overwrite;

    /// <summary>Re-entrancy guard: the overwrite button must not open a second conflict behind itself.</summary>
    private bool _overwriting;

    /// <summary>The confirmed delete.</summary>
    private Task DeleteConfirmedAsync()
    {
        // Cleared before deleting so the confirm dialog closes and a repeated confirm does
        // nothing.
        if (_pendingDelete is not { } target) return Task.CompletedTask;
        _pendingDelete = null;
        return DeleteAsync(target);
    }

    private async Task DeleteAsync(Trigger trigger)
    {
        if (AskFirst(() => DeleteAsync(trigger))) return;

        // Identity by id, not by reference: the dialog's Confirm captured a trigger from the
        // loaded snapshot, which a concurrent save (a switch, another page) may have replaced —
        // a reference match would then find nothing and the trigger would survive its own delete.
        Binder.RemoveAll(t => string.Equals(t.Id, trigger.Id, StringComparison.Ordinal));
        // Deleting the trigger that is open in the form also ends the edit. A later Save would
        // otherwise find the id gone.
        if (string.Equals(_editing?.Id, trigger.Id, StringComparison.Ordinal)) CancelForm();
        try
        {
            await Binder.SaveAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Toast.Error(ex.Message, "Couldn't save trigger");
        }
    }

    // The stale-snapshot guard before ANY write (add, edit save, switch, delete). When the
    // configuration file changed since this tab last wrote it, the write pauses behind an
    // "Overwrite / Reload" dialog instead of silently overwriting the external change.
    private bool AskFirst(Func<Task> save)
    {
        // Returns true when the write was parked in _overwrite for the conflict dialog; the caller
        // must then stop. The dialog is skipped while an overwrite is running, when this tab does
        // not hold the lease, or when the file is unchanged since the last write.
        if (_overwriting || !Binder.Lease.HeldHere || !Binder.ConfigurationChanged()) return false;
        _overwrite = save;
        return true;
    }

    private async Task OverwriteTriggersAsync()
    {
        if (_overwrite is not { } write) return;
        // Cleared first, so the dialog closes and a second Overwrite click finds no write to run.
        _overwrite = null;
        // Re-running the write must not ask again.
        _overwriting = true;
        try { await write(); }
        finally { _overwriting = false; }
    }

    private void ReloadTriggers()
    {
        _overwrite = null;
        CancelForm();
        // CancelForm runs first so that no edit based on the old snapshot outlives the reload.
        Binder.ReloadConfiguration();
    }

    [Inject] private IOpenFilePicker FilePicker { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private BlazorBlueprint.Components.ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private BridaVan.Devices.Services.DeviceProfileService DeviceProfiles { get; set; } = null!;
    [Inject] private ProjectTriggers Binder { get; set; } = null!;

    /// <summary>One editable condition row of an email trigger.</summary>
    private sealed class ConditionDraft
    {
        public EmailField Field { get; set; }
        public EmailOperator Operator { get; set; }
        public string Value { get; set; } = "";
    }
}
