using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.TestCenter.Services;

/// <summary>The DTOs <c>triggers.json</c> stores, and how they map onto typed <see cref="Trigger"/>s - split from
/// <see cref="TriggerStore"/> just to keep each file readable.</summary>
internal static class TriggerWire
{
    /// <summary>The hourly default a clock trigger gets from either of its two read paths (an unset
    /// <c>everyMinutes</c>). One constant, so they can't drift apart.</summary>
    private const int DefaultEveryMinutes = 60;
    /// <summary>
    /// Version is carried through as stored. Nothing in this file branches on it.
    /// </summary>
    internal sealed record Envelope(int Version, List<TriggerDto> Triggers);

    /// <summary>The shape scheduled tests landed as - read, best-effort, by the one-time migration in
    /// <see cref="TriggerStore"/>.</summary>
    internal sealed record LegacyEnvelope(int Version, List<TriggerDto> Schedules);

    internal sealed record TriggerDto
    {
        public string? Id { get; init; }
        /// <summary>
        /// The type drives which of the per-type field groups below are read. A null or empty type
        /// is treated as "clock".
        /// </summary>
        public string? Type { get; init; }

        public string? TargetPath { get; init; }
        public string? Kind { get; init; }
        public string? ProfileId { get; init; }
        /// <summary>
        /// Every scalar here is nullable so that a missing key can be told apart from a false or
        /// zero value. The readers supply defaults such as Enabled = true and EveryMinutes = 60.
        /// </summary>
        public bool? Enabled { get; init; }

        public DateTimeOffset? LastRunUtc { get; init; }
        public string? LastOutcome { get; init; }

        // clock
        public string? Mode { get; init; }
        public string? DailyTime { get; init; }
        public List<DayOfWeek>? Weekdays { get; init; }
        public int? EveryMinutes { get; init; }
        public DateTimeOffset? ArmedUtc { get; init; }

        // email
        public string? IntegrationId { get; init; }
        public MatchDto? Match { get; init; }
        public bool? Primed { get; init; }
        public List<string>? HandledMessageIds { get; init; }

        // file change
        public List<WatchedPathDto>? Paths { get; init; }
        public string? WatchMatch { get; init; }
        public Dictionary<string, string>? Fingerprints { get; init; }
        public List<string>? PendingPaths { get; init; }
    }

    /// <summary><c>state.json</c>'s envelope - the version and each trigger's state, keyed by trigger id.</summary>
    internal sealed record StateEnvelope(int Version, Dictionary<string, TriggerStateDto> Triggers);

    /// <summary>One trigger's operational state - exactly the fields <c>state.json</c> may hold, so a JSON
    /// <c>{}</c> (the trigger has none) deserializes to <see cref="None"/>.</summary>
    internal sealed record TriggerStateDto
    {
        /// <summary>The neutral state - a trigger with none of these keys in its entry.</summary>
        internal static readonly TriggerStateDto None = new();

        /// <summary>
        /// These fields must stay in step with ConfigOf, StateOf and WithState. A field added here
        /// but not there would be lost on every split and merge.
        /// </summary>
        public DateTimeOffset? LastRunUtc { get; init; }
        public string? LastOutcome { get; init; }
        public DateTimeOffset? ArmedUtc { get; init; }
        public bool? Primed { get; init; }
        public List<string>? HandledMessageIds { get; init; }
        public Dictionary<string, string>? Fingerprints { get; init; }
        public List<string>? PendingPaths { get; init; }

        /// <summary>Whether the entry holds no state at all - equal to <see cref="None"/>.</summary>
        [JsonIgnore]
        public bool IsEmpty => Equals(None);
    }

    /// <summary>A template's watched paths as wire rows - <c>{path, isFolder, enabled}</c>; both toggles are
    /// nullable so an old row predating one still reads.</summary>
    internal sealed record WatchedPathDto(string? Path, bool? IsFolder, bool? Enabled);

    /// <summary>
    /// The combinator and the condition fields are stored as enum names. Readers parse them
    /// case-insensitively, and names they don't recognise fall back or drop.
    /// </summary>
    internal sealed record MatchDto(string? Combinator, List<ConditionDto>? Conditions);

    internal sealed record ConditionDto(string? Field, string? Operator, string? Value);

    /// <summary>A row's configuration alone - every operational-state field cleared.</summary>
    internal static TriggerDto ConfigOf(TriggerDto dto) =>
        dto with { LastRunUtc = null, LastOutcome = null, ArmedUtc = null, Primed = null, HandledMessageIds = null, Fingerprints = null, PendingPaths = null };

    /// <summary>One trigger's operational-state entry - <c>state.json</c>'s value for its id.</summary>
    internal static TriggerStateDto StateOf(TriggerDto dto) =>
        new() { LastRunUtc = dto.LastRunUtc, LastOutcome = dto.LastOutcome, ArmedUtc = dto.ArmedUtc, Primed = dto.Primed, HandledMessageIds = dto.HandledMessageIds, Fingerprints = dto.Fingerprints, PendingPaths = dto.PendingPaths };

    /// <summary>A row with its operational state laid back on: a stored state entry replaces the row's state
    /// fields; without one, a row carrying no state at all is armed at <paramref name="now"/>, so an interval's
    /// wait begins then. A row that already carried state is unchanged.</summary>
    internal static TriggerDto WithState(TriggerDto dto, TriggerStateDto? state, DateTimeOffset now)
    {
        // A stored entry replaces every state field, nulls included. An entry of {} therefore
        // wipes any state the row still carried and leaves it unarmed rather than armed at now.
        if (state is not null)
            return dto with { LastRunUtc = state.LastRunUtc, LastOutcome = state.LastOutcome, ArmedUtc = state.ArmedUtc, Primed = state.Primed, HandledMessageIds = state.HandledMessageIds, Fingerprints = state.Fingerprints, PendingPaths = state.PendingPaths };
        // Without a stored entry, only a row with no state at all gets ArmedUtc = now. A row that
        // already has any state field, even just LastOutcome, keeps its own ArmedUtc, so a
        // hand-migrated row is never re-armed.
        return StateOf(dto).IsEmpty ? dto with { ArmedUtc = now } : dto;
    }
    /// <summary>The weekday default of a clock trigger - Monday-Friday.</summary>
    internal static readonly IReadOnlyList<DayOfWeek> DefaultWeekdays = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

    /// <summary>
    /// WhenWritingNull keeps every absent optional field out of the file. ConfigOf and the
    /// count-guarded collections rely on this to keep rows minimal.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Enums go out as their name, not their number - a human or an MCP client editing
        // triggers.json by hand otherwise has to know what position 3 means. The reader
        // accepts names and numbers alike, so the on-disk file stays readable either way.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>One wire row -> its trigger; null for a row without an id or of an unknown type.</summary>
    internal static Trigger? ToTrigger(TriggerDto dto)
    {
        // This check runs before the type switch. The id fallback in ToClockTrigger is therefore
        // only reached when ToClockTrigger is called directly, as by the migration.
        if (string.IsNullOrWhiteSpace(dto.Id))
            return null;

        // An absent or empty type reads as a clock trigger, so rows written before types existed
        // still load. Any other unrecognised type yields null and the row is dropped rather than
        // guessed at.
        return dto.Type?.ToLowerInvariant() switch
        {
            "email" => ToEmailTrigger(dto),
            "files" => ToFileWatchTrigger(dto),
            "clock" or "" or null => ToClockTrigger(dto),
            _ => null,
        };
    }

    /// <summary>An email trigger from its stored row, with its integration binding and match rule.</summary>
    internal static EmailTrigger ToEmailTrigger(TriggerDto dto) =>
        new()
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

    /// <summary>A file change trigger from its stored row.</summary>
    internal static FileWatchTrigger ToFileWatchTrigger(TriggerDto dto) =>
        new()
        {
            Id = dto.Id!,
            TargetPath = dto.TargetPath ?? "",
            Kind = dto.Kind ?? "test",
            ProfileId = dto.ProfileId ?? "",
            Enabled = dto.Enabled ?? true,
            LastRunUtc = dto.LastRunUtc,
            LastOutcome = dto.LastOutcome,
            Paths = ToWatchedPaths(dto.Paths),
            Match = Enum.TryParse<FileWatchMatch>(dto.WatchMatch, ignoreCase: true, out var watchMatch) && Enum.IsDefined(watchMatch) ? watchMatch : FileWatchMatch.All,
            Fingerprints = new Dictionary<string, string>(dto.Fingerprints ?? (IDictionary<string, string>)new Dictionary<string, string>(), StringComparer.Ordinal),
            PendingPaths = dto.PendingPaths ?? [],
        };

    /// <summary>A template's watched paths from their wire rows - blanks drop; an absent folder toggle reads as
    /// off, an absent enabled toggle as on.</summary>
    internal static List<WatchedPath> ToWatchedPaths(List<WatchedPathDto>? dtos) =>
        (dtos ?? []).Select(p => p?.Path is { } path && !string.IsNullOrWhiteSpace(path)
            ? new WatchedPath(path, p!.IsFolder ?? false, p.Enabled ?? true)
            : null).OfType<WatchedPath>().ToList();

    /// <summary>A clock trigger from its stored row - the one shape both the top-level wire rows and the migration build.</summary>
    internal static ClockTrigger ToClockTrigger(TriggerDto dto) =>
        new()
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

    internal static EmailMatchRule ToRule(MatchDto? dto)
    {
        if (dto is null)
            return EmailMatchRule.Empty;

        // An unknown or missing combinator falls back to Any, the looser of the two. Unlike the
        // file watch match, there is no IsDefined check here, so a numeric string such as "7"
        // parses to an undefined value and is kept.
        var combinator = Enum.TryParse<MatchCombinator>(dto.Combinator, ignoreCase: true, out var parsedCombinator) ? parsedCombinator : MatchCombinator.Any;
        // Each element is passed to ToCondition without a null check, so a JSON null inside the
        // conditions array reaches it as null.
        var conditions = (dto.Conditions ?? []).Select(ToCondition).OfType<EmailCondition>().ToList();
        return new EmailMatchRule(combinator, conditions);
    }

    internal static EmailCondition? ToCondition(ConditionDto dto)
    {
        // Conditions with an unparseable field or operator are dropped one by one, not the whole
        // rule. A rule whose conditions all drop becomes a combinator with an empty list.
        if (!Enum.TryParse<EmailField>(dto.Field, ignoreCase: true, out var field)
            || !Enum.TryParse<EmailOperator>(dto.Operator, ignoreCase: true, out var op))
            return null;

        return new EmailCondition(field, op, dto.Value ?? "");
    }

    /// <summary>One trigger -> its wire row. The one shape per trigger type - the file and every tool speak it.</summary>
    internal static TriggerDto ToDto(Trigger trigger)
    {
        var dto = new TriggerDto
        {
            Id = trigger.Id,
            Type = TypeOf(trigger),
            TargetPath = trigger.TargetPath,
            Kind = trigger.Kind,
            ProfileId = trigger.ProfileId.Length > 0 ? trigger.ProfileId : null,
            Enabled = trigger.Enabled,
            LastRunUtc = trigger.LastRunUtc,
            LastOutcome = trigger.LastOutcome,
        };
        return trigger switch
        {
            ClockTrigger clock => dto with { Mode = clock.Mode, DailyTime = clock.DailyTime, Weekdays = [.. clock.Weekdays], EveryMinutes = clock.EveryMinutes, ArmedUtc = clock.ArmedUtc },

            EmailTrigger email => dto with { IntegrationId = email.IntegrationId, Match = FromRule(email.Match), Primed = email.Primed, HandledMessageIds = email.HandledMessageIds.Count > 0 ? [.. email.HandledMessageIds] : null },
            FileWatchTrigger watch => dto with { Paths = watch.Paths.Select(p => new WatchedPathDto(p.Path, p.IsFolder, p.Enabled)).ToList(), WatchMatch = watch.Match.ToString(), Fingerprints = watch.Fingerprints.Count > 0 ? new Dictionary<string, string>(watch.Fingerprints, StringComparer.Ordinal) : null, PendingPaths = watch.PendingPaths.Count > 0 ? [.. watch.PendingPaths] : null },
            _ => dto,
        };
    }

    /// <summary>
    /// Any trigger type not matched here is written as "clock". ToDto's switch likewise falls
    /// through to the bare common fields for such a type.
    /// </summary>
    internal static string TypeOf(Trigger trigger) => trigger switch
    {
        EmailTrigger => "email",
        FileWatchTrigger => "files",
        _ => "clock",
    };

    /// <summary>
    /// This writes enum names with ToString. Re-reading goes through TryParse, so the round trip
    /// holds as long as the enum members are not renamed.
    /// </summary>
    internal static MatchDto FromRule(EmailMatchRule rule) =>
        new(rule.Combinator.ToString(), [.. rule.Conditions.Select(c => new ConditionDto(c.Field.ToString(), c.Operator.ToString(), c.Value))]);
}
