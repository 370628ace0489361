using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Shared;
using BridaVan.Shared.IO;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Binds every <see cref="Trigger"/> to its Test or Automation.
/// The constructor subscribes to project changes and loads the current project's triggers.
///
/// Persistence: triggers live in <c>{root}/triggers.json</c>, a versioned
/// envelope written via AtomicFile.WriteAllText. A legacy schedules.json is
/// migrated once on first load.
/// Guard the whole thing with its own lock: Enabled flips and HandledMessageIds
/// appends cross the scheduler poll thread and the UI thread.
/// </summary>
public sealed class TriggerBinder : IDisposable
{
    private const string FileName = "triggers.json";
    private const string LegacyFileName = "schedules.json";
    private const int CurrentVersion = 1;

    /// <summary>Explicit type tag for each kind — a persisted field, NEVER derived
    /// from FullName (renaming a .cs file / moving its namespace mustn't strand
    /// schedules/triggers, and this is a stable wire value).</summary>
    public const string ClockType = "clock";

    public const string EmailType = "email";

    private readonly ProjectManager _projects;

    /// <summary>The fresh-trigger interval — a little often, not hair-trigger.</summary>
    private const int DefaultEveryMinutes = 60;
    private static readonly IReadOnlyList<DayOfWeek> DefaultWeekdays =
        [
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
        ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _gate = new();
    private List<Trigger> _triggers = new();
    private string? _loadedRoot;
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public TriggerBinder(ProjectManager projects)
    {
        _projects = projects;
        ((IProjectScope)_projects).Changed += OnProjectChanged;
        Reload();
    }

    /// <summary>Snapshot — the scheduler's poll iterates it, so hand out a copy.</summary>
    public IReadOnlyList<Trigger> Triggers
    {
        get
        {
            lock (_gate)
            {
                return [.. _triggers];
            }
        }
    }

    /// <summary>
    /// Whether the on-disk store can be persisted: <see cref="TriggerStoreState.Writable"/>
    /// is saveable; <see cref="TriggerStoreState.ReadOnly"/> (unreadable file or newer
    /// schema) is not — saving would destroy data this build could not read.
    /// </summary>
    public TriggerStoreState State { get; private set; }

    public string? ReadOnlyReason { get; private set; }

    /// <summary>
    /// Which ENABLED trigger kinds are bound to this Test/Automation.
    /// </summary>
    public (bool HasClock, bool HasEmail) ActiveTypesFor(string kind, string targetPath)
    {
        lock (_gate)
        {
            // Matching is by Kind and by a case-insensitive TargetPath, so a path that differs
            // only in letter case still counts as bound. Disabled triggers are ignored here.
            var enabled = _triggers.Where(t =>
                t.Enabled && t.Kind == kind && string.Equals(t.TargetPath, targetPath, StringComparison.OrdinalIgnoreCase)).ToList();
            return (enabled.Any(t => t is ClockTrigger), enabled.Any(t => t is EmailTrigger));
        }
    }

    public event Action? Changed;

    public void Add(Trigger trigger)
    {
        lock (_gate)
        {
            _triggers.Add(trigger);
        }
    }

    /// <summary>Remove triggers matching <paramref name="match"/>; returns count removed.</summary>
    public int RemoveAll(Predicate<Trigger> match)
    {
        lock (_gate)
        {
            return _triggers.RemoveAll(match);
        }
    }

    /// <summary>
    /// Replace <paramref name="original"/> with <paramref name="next"/> — matched
    /// by REFERENCE under the lock, so an edit never resurrects a trigger the
    /// scheduler removed mid-dialog (a dialog can stay open for minutes).
    /// Returns false when the trigger is gone (the closed dialog's save is then
    /// a no-op).
    /// </summary>
    public bool TryReplace(Trigger original, Trigger next)
    {
        lock (_gate)
        {
            // The match is by reference, not by Id, so a trigger replaced through Update since the
            // dialog opened also counts as gone.
            int i = _triggers.FindIndex(t => ReferenceEquals(t, original));
            if (i < 0)
            {
                return false;
            }

            _triggers[i] = next;
            return true;
        }
    }

    /// <summary>The fire worker's result write-back (last outcome).</summary>
    public void RecordOutcome(string id, string outcome) => Update(id, t => t with { LastOutcome = outcome });

    /// <summary>
    /// Field updates (Enabled toggle, HandledMessageIds append), taken under the
    /// binder lock. Returns false when no trigger with that id exists.
    /// </summary>
    public bool Update(string id, Func<Trigger, Trigger> apply)
    {
        lock (_gate)
        {
            int i = _triggers.FindIndex(t => string.Equals(t.Id, id, StringComparison.Ordinal));
            if (i < 0)
            {
                return false;
            }

            // The delegate runs inside the lock. It must not call back into this binder or block,
            // because the scheduler and the UI both wait on _gate.
            _triggers[i] = apply(_triggers[i]);
            return true;
        }
    }

    /// <summary>
    /// Persist the current list as <c>{root}/triggers.json</c> via AtomicFile.
    /// Refuses while ReadOnly. Writes are serialized (a save gate) so a
    /// callback-thread scheduler write can't interleave a stale snapshot over a
    /// newer one.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var root = _projects.Current?.FullPath;
        if (root is null)
        {
            throw new InvalidOperationException("No project is open — can't persist triggers.");
        }

        await _saveGate.WaitAsync(ct);
        try
        {
            Envelope envelope;
            // The ReadOnly check and the snapshot are taken under _gate, inside the save gate. A
            // Reload that lands between two saves is then seen by the next save before it writes.
            lock (_gate)
            {
                // A ReadOnly store is never written, even with an empty list, so an unreadable or
                // newer file is left exactly as found.
                if (State == TriggerStoreState.ReadOnly)
                {
                    throw new InvalidOperationException(ReadOnlyReason);
                }

                // The target folder is the project the live list was loaded from.
                root = _loadedRoot ?? throw new InvalidOperationException("No project is open — can't persist triggers.");
                envelope = new Envelope(CurrentVersion, _triggers.Select(ToDto).ToList());
            }

            // Serialization and the file write happen outside _gate, so edits are not blocked by
            // disk I/O. Because of that, a save can persist a snapshot that is older than the live
            // list.
            await AtomicFile.WriteAllTextAsync(
                Path.Combine(root, FileName), JsonSerializer.Serialize(envelope, JsonOptions), ct);
        }
        finally
        {
            _saveGate.Release();
        }

        // Changed fires only after a successful write. A cancelled wait or a failed write throws
        // before this point, and listeners are not told.
        Changed?.Invoke();
    }

    private void OnProjectChanged()
    {
        Reload();
    }

    private void Reload()
    {
        var root = _projects.Current?.FullPath;
        // With no project open the store is empty and Writable, but SaveAsync still throws because
        // there is no root.
        var result = root is not null
            ? LoadOrMigrate(root)
            : new LoadResult([], TriggerStoreState.Writable, null);

        // The list, State and reason are swapped together under _gate, so a reader never sees the
        // new list paired with the old State.
        lock (_gate)
        {
            _triggers = result.Triggers;
            _loadedRoot = root;
            State = result.State;
            ReadOnlyReason = result.ReadOnlyReason;
        }

        Changed?.Invoke();
    }

    private static LoadResult LoadOrMigrate(string projectRoot)
    {
        SweepOrphanedTempFiles(projectRoot);

        var path = Path.Combine(projectRoot, FileName);
        // Migration runs only when triggers.json is missing or malformed. Once it exists and
        // parses, schedules.json is never read again.
        if (!File.Exists(path))
        {
            // First open with the new store: migrate a legacy schedules.json once.
            // No LEGACY file is a writable empty store, not a failure — it's the
            // steady state for every project that never had a schedule.
            return new LoadResult(Migrate(projectRoot), TriggerStoreState.Writable, null);
        }

        return LoadExisting(path, projectRoot);
    }

    private static LoadResult LoadExisting(string path, string projectRoot)
    {
        Envelope? envelope;
        try
        {
            // A JsonException from a bad value, such as an unknown weekday name or a wrong field
            // type, fails the whole file, not just one trigger.
            envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            // A malformed triggers.json whose legacy schedules.json
            // survived (a past partial save) heals through migration.
            if (File.Exists(Path.Combine(projectRoot, LegacyFileName)))
            {
                return new LoadResult(Migrate(projectRoot), TriggerStoreState.Writable, null);
            }

            return new LoadResult(
                [],
                TriggerStoreState.ReadOnly,
                $"{FileName} could not be parsed ({ex.Message}). Its triggers are not loaded and will not be " +
                "overwritten — fix the file and reopen the project.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors make the store ReadOnly instead of empty and Writable.
            // Otherwise the next save would wipe triggers that merely could not be read.
            return new LoadResult(
                [],
                TriggerStoreState.ReadOnly,
                $"triggers.json could not be read ({ex.Message}). Its triggers are not loaded and will not be " +
                "overwritten — fix the file's access and reopen the project.");
        }

        if (envelope is null)
        {
            // A JSON "null" literal reads as no triggers.
            return new LoadResult([], TriggerStoreState.Writable, null);
        }

        // Only a higher version blocks the load. Version 0 or a missing version is read as the
        // current schema.
        if (envelope.Version > CurrentVersion)
        {
            return new LoadResult(
                [],
                TriggerStoreState.ReadOnly,
                $"{FileName} was written by a newer version of the app (v{envelope.Version} > " +
                $"v{CurrentVersion}). Its triggers are not loaded and cannot be saved from this " +
                "version — upgrade the app, or remove the file to start fresh.");
        }

        // Unknown kinds are skipped INDIVIDUALLY — the store stays Writable (a
        // newer-version kind only survives a save by upgrading the app or hand-
        // editing the file; the schema version gates structural changes).
        List<Trigger> triggers = (envelope.Triggers ?? []).Select(ToTrigger).OfType<Trigger>().ToList();
        return new LoadResult(triggers, TriggerStoreState.Writable, null);
    }

    /// <summary>Read a legacy schedules.json, persist it as triggers.json FIRST,
    /// then delete the legacy file. Returns empty when there is none.</summary>
    /// <remarks>After the new file is written the legacy delete is best-effort;
    /// a delete that fails merely leaves the legacy file from which the next
    /// load will migrate again. Legacy entries are all clocks and lack
    /// EveryMinutes, migrating to the clock default.</remarks>
    private static List<Trigger> Migrate(string projectRoot)
    {
        List<Trigger>? migrated = MigrateLegacy(projectRoot);
        if (migrated is null)
        {
            return [];
        }

        try
        {
            var envelope = new Envelope(CurrentVersion, migrated.Select(ToDto).ToList());
            // triggers.json is written before schedules.json is deleted. If the process crashes in
            // between, the legacy file is still there to migrate from, so the triggers are not
            // lost.
            AtomicFile.WriteAllText(
                Path.Combine(projectRoot, FileName), JsonSerializer.Serialize(envelope, JsonOptions));
            File.Delete(Path.Combine(projectRoot, LegacyFileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            // Best-effort: heals on the next load.
        }

        return migrated;
    }

    /// <summary>
    /// Delete crash leftovers: AtomicFile commits via a
    /// <c>.triggers.json.&lt;guid&gt;.tmp</c> file whose owner died mid-rename.
    /// Runs once per (re)load.
    /// </summary>
    private static void SweepOrphanedTempFiles(string projectRoot)
    {
        try
        {
            // The pattern matches only this file's temp names, for example
            // ".triggers.json.<guid>.tmp", so other files in the project root are untouched.
            foreach (var tmp in Directory.EnumerateFiles(projectRoot, $".{FileName}.*.tmp"))
            {
                File.Delete(tmp);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a leftover temp file is inert (nothing reads *.tmp).
        }
    }

    /// <summary>Deserialize legacy schedules.json if present; null when absent or unreadable.</summary>
    private static List<Trigger>? MigrateLegacy(string projectRoot)
    {
        var path = Path.Combine(projectRoot, LegacyFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            LegacyEnvelope? legacy = JsonSerializer.Deserialize<LegacyEnvelope>(File.ReadAllText(path), JsonOptions);
            if (legacy?.Schedules is not { } schedules)
            {
                return null;
            }

            // Legacy entries go to ToClockTrigger directly, skipping ToTrigger's blank-Id check.
            // An entry with no Id gets a new Guid instead of being dropped.
            return schedules.Select(ToClockTrigger).OfType<Trigger>().ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>One persisted trigger → its concrete type, dispatched on the
    /// explicit wire <c>Type</c> tag. A MISSING tag is a legacy (v0.10.x) clock
    /// and maps to the clock type; an UNKNOWN tag yields null and is skipped
    /// individually without degrading the whole store.</summary>
    private static Trigger? ToTrigger(TriggerDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Id))
        {
            return null;
        }

        // The tag is lower-cased before matching, so "Email" and "EMAIL" load as email triggers. A
        // save then rewrites the tag in lower case.
        return dto.Type?.ToLowerInvariant() switch
        {
            EmailType => ToEmailTrigger(dto),
            ClockType or "" or null => ToClockTrigger(dto),
            _ => null, // unknown kind — skipped, never a crash.
        };
    }

    private static EmailTrigger ToEmailTrigger(TriggerDto dto) => new()
    {
        Id = dto.Id!,
        TargetPath = dto.TargetPath ?? "",
        Kind = dto.Kind ?? "test",
        ProfileId = dto.ProfileId ?? "",
        Enabled = dto.Enabled ?? true,
        LastRunUtc = dto.LastRunUtc,
        LastOutcome = dto.LastOutcome,
        IntegrationId = dto.IntegrationId ?? "",
        Match = ToRule(dto.Match),
        Primed = dto.Primed ?? false,
        HandledMessageIds = dto.HandledMessageIds ?? [],
    };

    private static ClockTrigger ToClockTrigger(TriggerDto dto) => new()
    {
        Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("N") : dto.Id!,
        TargetPath = dto.TargetPath ?? "",
        Kind = dto.Kind ?? "test",
        ProfileId = dto.ProfileId ?? "",
        Enabled = dto.Enabled ?? true,
        LastRunUtc = dto.LastRunUtc,
        LastOutcome = dto.LastOutcome,
        Mode = dto.Mode ?? "daily",
        DailyTime = dto.DailyTime ?? "09:00",
        Weekdays = dto.Weekdays ?? [.. DefaultWeekdays],
        EveryMinutes = dto.EveryMinutes ?? DefaultEveryMinutes,
        ArmedUtc = dto.ArmedUtc,
    };

    /// <summary>A null/empty persisted rule is the safe "never fire" rule; rows
    /// with unparseable field/operator are dropped (fail safe, never auto-fire).</summary>
    private static EmailMatchRule ToRule(MatchDto? dto)
    {
        if (dto is null)
        {
            return EmailMatchRule.Empty;
        }

        // A missing or unknown combinator falls back to Any. The rule still cannot fire unless at
        // least one condition survives parsing.
        var combinator = Enum.TryParse<MatchCombinator>(dto.Combinator, ignoreCase: true, out var parsed)
            ? parsed
            : MatchCombinator.Any;
        var conditions = (dto.Conditions ?? [])
            .Select(ToCondition).OfType<EmailCondition>().ToList();
        return new EmailMatchRule(combinator, conditions);
    }

    /// <summary>
    /// Both the field and the operator must parse, or the whole condition is dropped. A null Value
    /// becomes an empty string rather than being dropped.
    /// </summary>
    private static EmailCondition? ToCondition(ConditionDto dto) =>
        Enum.TryParse<EmailField>(dto.Field, ignoreCase: true, out var field)
        && Enum.TryParse<EmailOperator>(dto.Operator, ignoreCase: true, out var op)
            ? new EmailCondition(field, op, dto.Value ?? "")
            : null;

    private static TriggerDto ToDto(Trigger trigger)
    {
        TriggerDto dto = new()
        {
            Id = trigger.Id,
            Type = trigger is EmailTrigger ? EmailType : ClockType,
            TargetPath = trigger.TargetPath,
            Kind = trigger.Kind,
            ProfileId = trigger.ProfileId.Length > 0 ? trigger.ProfileId : null,
            Enabled = trigger.Enabled,
            LastRunUtc = trigger.LastRunUtc,
            LastOutcome = trigger.LastOutcome,
        };

        return trigger switch
        {
            ClockTrigger clock => dto with
            {
                Mode = clock.Mode,
                DailyTime = clock.DailyTime,
                Weekdays = [.. clock.Weekdays],
                EveryMinutes = clock.EveryMinutes,
                ArmedUtc = clock.ArmedUtc,
            },
            EmailTrigger email => dto with
            {
                IntegrationId = email.IntegrationId,
                Match = FromRule(email.Match),
                Primed = email.Primed,
                HandledMessageIds = email.HandledMessageIds.Count > 0 ? [.. email.HandledMessageIds] : null,
            },
            _ => dto,
        };
    }

    private static MatchDto FromRule(EmailMatchRule rule) => new(
        rule.Combinator.ToString(),
        [.. rule.Conditions.Select(c => new ConditionDto(c.Field.ToString(), c.Operator.ToString(), c.Value))]);

    public void Dispose()
    {
        ((IProjectScope)_projects).Changed -= OnProjectChanged;
        // The project Changed handler is removed first, so no Reload can run against a disposed
        // binder.
        _saveGate.Dispose();
    }

    private sealed record LoadResult(List<Trigger> Triggers, TriggerStoreState State, string? ReadOnlyReason);

    // DTOs — file internals, never part of the Trigger domain objects (which
    // stay pure data for the scheduler). One type carries every kind's fields;
    // null means "absent" and falls back to the clock defaults on load.
    private sealed record Envelope(int Version, List<TriggerDto> Triggers);

    /// <summary>
    /// Only Schedules is read from the legacy envelope. Its entries share the TriggerDto shape and
    /// carry no Type tag.
    /// </summary>
    private sealed record LegacyEnvelope(int Version, List<TriggerDto> Schedules);

    private sealed record TriggerDto
    {
        public string? Id { get; init; }

        /// <summary>The explicit kind tag — null on a legacy (v0.10.x) record,
        /// which is a clock. Never derived from FullName.</summary>
        public string? Type { get; init; }

        public string? TargetPath { get; init; }
        public string? Kind { get; init; }
        public string? ProfileId { get; init; }
        /// <summary>
        /// Enabled is nullable so that an absent value loads as true rather than false.
        /// </summary>
        public bool? Enabled { get; init; }
        public DateTimeOffset? LastRunUtc { get; init; }
        public string? LastOutcome { get; init; }

        // Clock fields.
        public string? Mode { get; init; }
        public string? DailyTime { get; init; }
        public List<DayOfWeek>? Weekdays { get; init; }
        public int? EveryMinutes { get; init; }
        public DateTimeOffset? ArmedUtc { get; init; }

        // Email fields.
        public string? IntegrationId { get; init; }
        public MatchDto? Match { get; init; }
        public bool? Primed { get; init; }
        public List<string>? HandledMessageIds { get; init; }
    }

    private sealed record MatchDto(string? Combinator, List<ConditionDto>? Conditions);

    private sealed record ConditionDto(string? Field, string? Operator, string? Value);
}
