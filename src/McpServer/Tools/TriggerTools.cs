using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Projects.Ports;
using BridaVan.Projects.Triggers;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

/// <summary>
/// Triggers: the i-skill's "Triggers" and the email conditions it specifies.
/// </summary>
[McpServerToolType]
public sealed class TriggerTools
{
    private readonly TriggerService _triggers;

    public TriggerTools(TriggerService triggers) => _triggers = triggers;

    [McpServerTool(Name = "list_triggers", ReadOnly = true)]
    [Description("Lists the triggers of a project: what each runs, when it fires, and whether it is paused.")]
    public IReadOnlyList<TriggerEntry> ListTriggers(
        [Description("The project's folder path.")] string project)
    {
        // The folder must already exist; ProjectFolders.Existing runs before any trigger is read.
        var listing = TriggerService.List(ProjectFolders.Existing(project));
        // Copies the listing into a new list, so the caller never holds the service's own
        // sequence.
        return [.. listing.Triggers.Select(Entry)];
    }

    [McpServerTool(Name = "save_trigger", Destructive = true)]
    [Description("Adds a trigger, or changes one by its id. type clock fires daily at daily_time on weekdays, or every every_minutes (mode interval). type email fires on mail of the integration integration_id that matches the conditions (three lists of the same length: fields From, Subject or Content; operators Contains, DoesNotContain, Is, StartsWith, EndsWith or Matches; values). type files fires when watched_paths change. A plan under plans/ runs on its own devices; a test runs on device.")]
    public async Task<TriggerSaved> SaveTriggerAsync(
        [Description("The project's folder path.")] string project,
        [Description("clock, email or files.")] string type,
        [Description("The test or plan it runs, relative to the project, such as plans/nightly.yaml. Ignored when id names a trigger.")] string target = "",
        [Description("The id of the trigger to change; empty to add one.")] string id = "",
        [Description("The device a test runs on, from list_devices.")] string device = "",
        [Description("clock: daily or interval.")] string mode = "daily",
        [Description("clock, daily: the time as HH:mm.")] string daily_time = "09:00",
        [Description("clock, daily: the days, such as Monday; empty for Monday to Friday.")] string[]? weekdays = null,
        [Description("clock, interval: minutes between firings, 5 to 1440.")] int every_minutes = 60,
        [Description("email: the integration of the mailbox.")] string integration_id = "",
        [Description("email: All when every condition must hold, Any when one is enough.")] string combinator = nameof(MatchCombinator.All),
        [Description("email: the field of each condition.")] string[]? condition_fields = null,
        [Description("email: the operator of each condition.")] string[]? condition_operators = null,
        [Description("email: the value of each condition.")] string[]? condition_values = null,
        [Description("files: the files and folders to watch, as absolute paths.")] string[]? watched_paths = null,
        [Description("files: Any when one change fires it, All when every path must change.")] string watch_match = nameof(FileWatchMatch.Any),
        CancellationToken cancellationToken = default)
    {
        // The form is built in full before add or update, so a bad time, weekday or enum value
        // throws before anything is written.
        var root = ProjectFolders.Existing(project);
        var new_ = new TriggerForm
        {
            Type = type,
            ProfileId = device,
            Mode = mode,
            DailyTime = TimeOnly.TryParse(daily_time, CultureInfo.InvariantCulture, out var day)
                ? day : throw new ProjectOperationException($"'{daily_time}' is no time as HH:mm."),
            Weekdays = weekdays is { Length: > 0 }
                ? [.. weekdays.Select(Parse<DayOfWeek>)] : new TriggerForm().Weekdays,
            EveryMinutes = every_minutes,
            IntegrationId = integration_id,
            Match = new EmailMatchRule(Parse<MatchCombinator>(combinator), Conditions(condition_fields,
                condition_operators, condition_values)),
            Watched = TriggerService.Watched(watched_paths ?? []),
            WatchMatch = Parse<FileWatchMatch>(watch_match),
        };
        // An empty id adds a trigger and target is used; any other id changes that trigger and
        // target is ignored.
        if (id.Length == 0)
        {
            var (trigger, placement) = await _triggers.AddAsync(root, target, new_, cancellationToken);
            // A new trigger's id comes from the service, so it is read from the returned trigger,
            // not from the request.
            return new TriggerSaved(trigger.Id, Fires(placement));
        }
        // The caller's id is echoed back as given, since the update returns only where the trigger
        // is placed.
        var updated = await _triggers.UpdateAsync(root, id, new_, cancellationToken);
        return new TriggerSaved(id, Fires(updated));
    }

    [McpServerTool(Name = "set_trigger_enabled", Destructive = true)]
    [Description("Pauses a trigger (enabled false) or resumes it (enabled true), without losing it.")]
    public async Task<TriggerSaved> SetTriggerEnabledAsync(
        [Description("The project's folder path.")] string project,
        [Description("The trigger's id, from list_triggers.")] string id,
        [Description("True to resume it, false to pause it.")] bool enabled,
        CancellationToken cancellationToken)
    {
        var placement = await _triggers.SetEnabledAsync(ProjectFolders.Existing(project), id, enabled, cancellationToken);
        return new TriggerSaved(id, Fires(placement));
    }

    [McpServerTool(Name = "remove_trigger", Destructive = true)]
    [Description("Removes a trigger, so it never fires again. The test or plan it ran stays.")]
    public async Task<TriggerSaved> RemoveTriggerAsync(
        [Description("The project's folder path.")] string project,
        [Description("The trigger's id, from list_triggers.")] string id,
        CancellationToken cancellationToken)
    {
        var placement = await _triggers.RemoveAsync(ProjectFolders.Existing(project), id, cancellationToken);
        return new TriggerSaved(id, Fires(placement));
    }

    private static TriggerEntry Entry(Trigger trigger) => new(
        trigger.Id,
        TriggerStore.TypeOf(trigger),
        trigger.TargetPath,
        trigger.Enabled,
        trigger.ProfileId,
        trigger switch
        {
            ClockTrigger clock => clock.CadenceText(),
            EmailTrigger e => $"on mail of {e.IntegrationId}",
            FileWatchTrigger w => $"when {string.Join(", ", w.Paths.Select(p => p.Path))} change",
            _ => "",
        });

    /// <summary>
    /// Any placement other than the two named ones means the trigger is stored but nothing fires it
    /// yet.
    /// </summary>
    private static string Fires(TriggerPlacement placement) => placement switch
    {
        TriggerPlacement.ByRunService => "The run service fires it, also while BridaVan Desktop is closed.",
        TriggerPlacement.ByDesktop => "The run service does not watch this project: BridaVan Desktop fires it while it has the project open.",
        _ => "Nobody fires it until the run service watches the project or BridaVan Desktop opens it.",
    };

    /// <summary>
    /// Null lists count as empty, so no conditions at all is accepted when all three are omitted.
    /// </summary>
    private static List<EmailCondition> Conditions(string[]? fields, string[]? operators, string[]? values)
    {
        var f = fields ?? [];
        var o = operators ?? [];
        var v = values ?? [];
        // The lists are paired by index, so a length mismatch is refused rather than dropping or
        // misreading a condition.
        if (f.Length != o.Length || f.Length != v.Length)
        {
            throw new ProjectOperationException("condition_fields, condition_operators and condition_values need the same length: one entry per condition.");
        }
        // Entry i of each list forms condition i; every field and operator goes through Parse, so
        // one bad name fails the whole call.
        return [.. f.Select((field, i) => new EmailCondition(Parse<EmailField>(field), Parse<EmailOperator>(o[i]), v[i]))];
    }

    /// <summary>
    /// Enum.TryParse also accepts numbers, such as "7", that name no member; IsDefined rejects
    /// those, and matching ignores case.
    /// </summary>
    private static T Parse<T>(string text) where T : struct, Enum
        => Enum.TryParse<T>(text, ignoreCase: true, out var value) && Enum.IsDefined(value)
            ? value
            : throw new ProjectOperationException($"'{text}' is none of {string.Join(", ", Enum.GetNames<T>())}.");
}
