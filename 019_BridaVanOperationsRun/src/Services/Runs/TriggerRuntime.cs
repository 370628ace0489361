namespace BridaVan.Operations.Run.Services.Runs;

using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services;

public sealed class TriggerRuntime : IDisposable
{
    /// <summary>
    /// Number of most recent messages read per mailbox each poll. Mail that arrives faster than
    /// this between ticks falls out of the window and is never seen.
    /// </summary>
    private const int EmailReadWindow = 25;
    private const int SubjectPreviewLength = 80;
    private const string PersistFailedOutcome =
        "skipped — trigger state could not be saved, so it did not fire; retrying next tick";
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    private readonly TriggerBinder _binder;
    private readonly ProjectManager _projects;
    private readonly DeviceProfileService _profiles;
    private readonly RunService _runs;
    private readonly PlanRunStarter _planStarter;
    private readonly ISecretStore? _secrets;
    private readonly System.Threading.Timer _timer;
    private bool _ticking;
    private (EmailTrigger Before, EmailTrigger After)? _lastEmailClaim;

    public TriggerRuntime(
        TriggerBinder binder,
        ProjectManager projects,
        DeviceProfileService profiles,
        RunService runs,
        PlanRunStarter planStarter,
        ISecretStore? secrets = null)
    {
        _binder = binder;
        _projects = projects;
        _profiles = profiles;
        _runs = runs;
        _planStarter = planStarter;
        _secrets = secrets;
        _timer = new System.Threading.Timer(_ => OnTick(), null, TickInterval, TickInterval);
    }

    public void Dispose() => _timer.Dispose();

    private void OnTick()
    {
        // _ticking is a plain field read and set on timer threads. It only keeps a slow tick from
        // stacking, and ticks never queue.
        if (_ticking)
        {
            return; // The last tick is still running — skip rather than overlap.
        }
        _ticking = true;
        // The continuation runs whether TickAsync succeeded or faulted, so the flag is always
        // cleared.
        _ = TickAsync().ContinueWith(_ => _ticking = false);
    }

    private async Task TickAsync()
    {
        try
        {
            // With no project open there is nothing to evaluate, and the tick does nothing.
            if (_projects.Current is not { } project)
            {
                return;
            }
            var projectRoot = project.FullPath;

            // Clock triggers run before mail is polled, and each fired run is awaited in turn, so
            // one long run delays everything after it.
            await FireDueClockTriggersAsync(projectRoot);
            await PollEmailTriggersAsync(projectRoot);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A tick failure (binder read, integrations load) must not kill the
            // only trigger evaluator — log and try again next interval.
            Console.WriteLine($"[Triggers] Tick failed: {ex.Message}");
        }
    }

    private async Task FireDueClockTriggersAsync(string projectRoot)
    {
        var now = DateTimeOffset.Now;
        var due = _binder.Triggers.OfType<ClockTrigger>().Where(c => c.IsDue(now)).ToList();

        foreach (var trigger in due)
        {
            // Claim the schedule before awaiting the run. A failed claim means
            // another writer changed the trigger; skip this tick and reevaluate.
            var claimed = trigger with { LastRunUtc = DateTimeOffset.UtcNow };
            // A trigger that changed since it was read makes the swap fail. This trigger is
            // skipped until the next tick.
            if (!_binder.TryReplace(trigger, claimed))
            {
                continue;
            }

            // Persist the schedule claim BEFORE awaiting the run, otherwise every
            // 30s tick would see it still due and fire it again.
            if (!await SaveQuietAsync())
            {
                // Roll back the in-memory claim so that memory matches the unsaved file. The
                // trigger then stays due for the next tick.
                _binder.TryReplace(claimed, trigger);
                _binder.RecordOutcome(trigger.Id, PersistFailedOutcome);
                continue; // Nothing fired.
            }

            Console.WriteLine($"[Triggers] Firing clock {claimed.Kind} {claimed.TargetPath}.");
            var outcome = await FireAsync(claimed, projectRoot, null);
            _binder.RecordOutcome(claimed.Id, outcome);
            // A failed save here only loses the outcome text. LastRunUtc was already persisted
            // before the run.
            await SaveQuietAsync();
        }
    }

    private async Task PollEmailTriggersAsync(string projectRoot)
    {
        var triggers = _binder.Triggers.OfType<EmailTrigger>().Where(e => e.Enabled).ToList();
        if (triggers.Count == 0)
        {
            return; // Nothing to poll — no mailbox connection is opened.
        }

        (IEmailIntegrations integrations, IReadOnlyList<string> notices) mailboxes;
        try
        {
            mailboxes = await BuildEmailIntegrationsAsync(projectRoot);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // An unreadable secret store disables all email triggers this tick.
            foreach (var trigger in triggers)
            {
                await SetOutcomeIfChangedAsync(trigger,
                    $"skipped — secrets or integrations unavailable: {ex.Message}");
            }
            return;
        }

        foreach (var trigger in triggers)
        {
            try
            {
                await PollOneEmailTriggerAsync(trigger, mailboxes, projectRoot);
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                Console.WriteLine($"[Triggers] Email trigger {trigger.Id} failed: {ex.Message}");
            }
        }
    }

    private async Task PollOneEmailTriggerAsync(
        EmailTrigger trigger,
        (IEmailIntegrations integrations, IReadOnlyList<string> notices) mailboxes,
        string projectRoot)
    {
        var (integrations, _) = mailboxes;

        IReadOnlyList<EmailMessage> recent;
        try
        {
            recent = await integrations.Email(trigger.MailboxAlias)
                .ReadRecentMessagesAsync(EmailReadWindow);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A mailbox the designer deleted or misnamed is the designer's fix,
            // not something to retry forever — say so and stop.
            await SetOutcomeIfChangedAsync(trigger,
                $"skipped — mailbox unavailable: {ex.Message}");
            return;
        }

        // No fallback to DateTime.Now when missing: a false "just created" would
        // fire this trigger at every message in the window on the next poll.
        var createdAt = trigger.CreatedAtUtc;
        var decision = ClaimNewMessages(trigger, recent, createdAt);

        if (decision is null)
        {
            return; // No new mail this tick — nothing to record.
        }

        // The claim lives only in memory until this save succeeds. A failed save leaves the
        // messages unfired, and the next poll retries them.
        if (!await SaveQuietAsync())
        {
            // Roll back the in-memory claim so that memory matches the unsaved file.
            if (_lastEmailClaim is { } claim)
            {
                _binder.TryReplace(claim.After, claim.Before);
            }
            _binder.RecordOutcome(trigger.Id,
                "skipped — trigger state could not be saved, so no mail was consumed; retrying next tick");
            return; // Mail isn't consumed until the cursor is saved.
        }

        // The error decision still carries a stamped anchor, so it is saved before reporting the
        // skip.
        if (decision.Error is not null)
        {
            await SetOutcomeIfChangedAsync(trigger, $"skipped — {decision.Error}");
            return;
        }

        foreach (var message in decision.ToFire)
        {
            var outcome = await FireAsync(trigger, projectRoot,
                $"Mail '{Truncate(message.Subject)}' from {message.Sender}");
            // A fired trigger with no wired devices, or an unreachable
            // test store, should be visible in its Outcome cell — the
            // only place a designer sees "never acts".
            _binder.RecordOutcome(trigger.Id, outcome);
        }

        await SaveQuietAsync();
    }

    private EmailPollDecision? ClaimNewMessages(
        EmailTrigger trigger,
        IReadOnlyList<EmailMessage> recent,
        DateTimeOffset? createdAt)
    {
        // No shared lock for the full poll: it can wait seconds on IMAP/network
        // and must not block unrelated trigger UI. Claim the whole pending batch
        // with one CAS. A concurrent save wins, then the next tick recomputes
        // from the store's new cursor.
        _lastEmailClaim = null;
        for (;;)
        {
            // The trigger was re-read for this attempt. If it was deleted meanwhile, nothing is
            // claimed.
            if (_binder.Triggers.OfType<EmailTrigger>()
                .FirstOrDefault(e => e.Id == trigger.Id) is not { } current)
            {
                return null;
            }

            var cursor = current.UidCursor ?? 0;
            // On the first scan the caller's creation time is the anchor. Once a cursor exists,
            // the stored CreatedAtUtc is used, so the anchor stays fixed after it is stamped.
            var anchor = cursor == 0 ? createdAt : current.CreatedAtUtc;
            if (anchor is null)
            {
                return new EmailPollDecision(
                    [],
                    "never scanned — waiting to stamp creation time on a later tick");
            }

            long maxUid = 0;
            var matching = new List<EmailMessage>();
            foreach (var message in recent)
            {
                if (message.Uid is { } seenUid && seenUid > maxUid)
                {
                    maxUid = seenUid;
                }

                // Messages without a UID skip the cursor check. They are filtered only by received
                // time against the anchor.
                if (message.Uid is { } uid && uid <= cursor)
                {
                    continue; // Already fired (or predates) for this trigger.
                }

                if (message.Received is { } received && received < anchor)
                {
                    continue; // Historic mail — never replayed.
                }

                if (current.Filter is { } filter && !filter.Matches(message))
                {
                    continue;
                }

                matching.Add(message);
            }

            // Fire in UID order when both messages have one. Otherwise fall back to received time,
            // where a null time sorts first.
            matching.Sort((a, b) => a.Uid is { } au && b.Uid is { } bu
                ? au.CompareTo(bu)
                : Nullable.Compare(a.Received, b.Received));
            // The cursor only ever moves forward. It advances to the highest UID in the window,
            // including messages the filter rejected, so those are not re-examined next tick.
            var nextCursor = maxUid > cursor ? maxUid : cursor;
            EmailTrigger claimed;
            if (nextCursor > cursor)
            {
                claimed = current with
                {
                    UidCursor = nextCursor,
                    CreatedAtUtc = anchor,
                };
            }
            else if (current.CreatedAtUtc == anchor)
            {
                return null; // No stampable message this tick; committed state is unchanged.
            }
            else
            {
                claimed = current with { CreatedAtUtc = anchor };
            }

            // The durable cursor update is the single firing claim.
            if (_binder.TryReplace(current, claimed))
            {
                _lastEmailClaim = (current, claimed);
                return new EmailPollDecision(matching, null);
            }
        }
    }

    // ---- Mailbox resolution ---------------------------------------------------------------

    private async Task<(IEmailIntegrations, IReadOnlyList<string>)> BuildEmailIntegrationsAsync(
        string projectRoot)
    {
        // The project's secret store (read fresh, so keys saved after startup count),
        // with env vars as the fallback. A throwing store disables email triggers
        // this tick rather than reading secrets as empty.
        var secretValues = _secrets is not null
            ? await _secrets.GetAllAsync()
            : new Dictionary<string, string>();
        // A stored secret wins only when it is non-empty. Otherwise the environment variable is
        // used, and a missing one becomes "".
        var env = (string name) =>
            secretValues.TryGetValue(name, out var stored) && stored.Length > 0
                ? stored
                : Environment.GetEnvironmentVariable(name) ?? "";
        var config = IntegrationsConfig.Load(projectRoot);
        var enabled = new List<Integration>();
        enabled.AddRange(config.Integrations.Where(i => i.Enabled));
        var integrations = new EmailIntegrations(new IntegrationsContext(enabled), env);
        return (integrations, config.Notices);
    }

    // ---- Firing ---------------------------------------------------------------------------

    private async Task<string> FireAsync(Trigger trigger, string projectRoot, string? sourceDetail)
    {
        // Any non-email trigger is attributed to the clock.
        var source = trigger is EmailTrigger ? RunSource.EmailTrigger : RunSource.ClockTrigger;

        if (trigger.Kind == "plan")
        {
            return await FirePlanAsync(trigger, source, sourceDetail);
        }

        // TargetPath uses '/' separators and is relative to the project root.
        var fullPath = Path.Combine(
            projectRoot,
            trigger.TargetPath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(fullPath))
        {
            return "skipped — test file no longer exists";
        }

        var profile = _profiles.FindById(trigger.ProfileId);
        if (profile is null)
        {
            return "skipped — device profile no longer exists";
        }

        var run = _runs.Run(fullPath, profile, null, source, sourceDetail);
        await run.Completion;
        return OutcomeOf(run);
    }

    private async Task<string> FirePlanAsync(Trigger trigger, RunSource source, string? sourceDetail)
    {
        // Plans are started by file name without extension. Any folder part of TargetPath is
        // ignored.
        var planName = Path.GetFileNameWithoutExtension(trigger.TargetPath);
        var result = _planStarter.Start(planName, source, sourceDetail);
        if (result.Error is not null)
        {
            return $"skipped — {result.Error}";
        }

        await Task.WhenAll(result.Started.Select(r => r.Completion));

        // A single device run with no warnings reports its bare outcome. Otherwise each part is
        // labelled with its profile name and joined with "; ".
        if (result.Started.Count == 1 && result.Warnings.Count == 0)
        {
            return OutcomeOf(result.Started[0]);
        }

        var parts = result.Started.Select(r => $"{r.ProfileName}: {OutcomeOf(r)}")
            .Concat(result.Warnings.Select(w => $"skipped — {w}"));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Rejected runs read as skips. A null message gives an empty outcome.
    /// </summary>
    private static string OutcomeOf(Run run) =>
        run.Status == RunStatus.Rejected
            ? $"skipped — {run.ResultMessage}"
            : run.ResultMessage ?? "";

    // ---- Outcomes / persistence helpers ---------------------------------------------------

    private async Task SetOutcomeIfChangedAsync(EmailTrigger trigger, string outcome)
    {
        // Ordinal comparison against the trigger snapshot taken at the start of this poll.
        if (string.Equals(trigger.LastOutcome, outcome, StringComparison.Ordinal))
        {
            return; // Don't rewrite the file every tick for a standing skip reason.
        }

        _binder.RecordOutcome(trigger.Id, outcome);
        await SaveQuietAsync();
    }

    private async Task<bool> SaveQuietAsync()
    {
        try
        {
            await _binder.SaveAsync();
            return true;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Console.WriteLine($"[Triggers] Couldn't persist triggers: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Shortens a subject to 80 characters plus an ellipsis. For example, a 100-character subject
    /// keeps its first 80 characters followed by "…".
    /// </summary>
    private static string Truncate(string? text)
    {
        if (text is null)
        {
            return "(no subject)";
        }
        return text.Length <= SubjectPreviewLength
            ? text
            : text[..SubjectPreviewLength] + "…";
    }
}
