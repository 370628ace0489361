using System.Globalization;
using BridaVan.TestCenter.Services;

namespace BridaVan.Projects.Triggers;

/// <summary>
/// The flat form of a trigger, with the fields a person or an agent names, and what it becomes: one stored
/// trigger.
/// </summary>
public sealed record TriggerForm
{
    /// <summary>The first of the two ways a clock fires.</summary>
    public const string DailyMode = "daily";

    /// <summary>The second.</summary>
    public const string IntervalMode = "interval";

    /// <summary>The shortest cadence a clock takes.</summary>
    public const int MinEveryMinutes = 5;

    /// <summary>The longest — a day, so "every" is never "never".</summary>
    public const int MaxEveryMinutes = 1440;

    /// <summary>
    /// Hour a fresh daily clock fires at when the form names no time: 09:00.
    /// </summary>
    private const int DefaultDailyHour = 9;
    /// <summary>
    /// Default cadence of an interval clock, inside the 5…1440 clamp.
    /// </summary>
    private const int DefaultEveryMinutes = 60;
    /// <summary>
    /// Stored as the trigger's Kind; ApplyTo compares against it to keep a plan's profile empty.
    /// </summary>
    private const string PlanKind = "plan";
    private const string TestKind = "test";

    /// <summary>"clock", "email" or "files".</summary>
    public string Type { get; init; } = "clock";

    /// <summary>The run's profile alias — empty for a plan.</summary>
    public string ProfileId { get; init; } = "";

    /// <summary>"daily" or "interval" (<c>daily</c> is the default).</summary>
    public string Mode { get; init; } = DailyMode;

    /// <summary>A daily clock's time.</summary>
    public TimeOnly DailyTime { get; init; } = new TimeOnly(DefaultDailyHour, 0);

    /// <summary>The weekdays a daily clock fires on; Monday to Friday by default.</summary>
    public IReadOnlyCollection<DayOfWeek> Weekdays { get; init; } =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

    /// <summary>An interval clock's cadence, clamped to 5 minutes … 24 hours.</summary>
    public int EveryMinutes { get; init; } = DefaultEveryMinutes;

    /// <summary>An email trigger's IMAP server.</summary>
    public string IntegrationId { get; init; } = "";

    /// <summary>An email trigger's subject rule.</summary>
    public EmailMatchRule Match { get; init; } = new EmailMatchRule(MatchCombinator.All, []);

    /// <summary>A file-watch trigger's paths.</summary>
    public IReadOnlyList<WatchedPath> Watched { get; init; } = [];

    /// <summary>A file-watch trigger's match.</summary>
    public FileWatchMatch WatchMatch { get; init; }

    /// <summary>
    /// The trigger this form describes, for a target at <paramref name="targetPath"/>.
    /// </summary>
    /// <param name="targetPath">The node the trigger runs.</param>
    /// <param name="isPlan">Whether the target is a plan — plans run with no profile.</param>
    /// <param name="now">The instant a fresh clock is armed at.</param>
    /// <returns>The trigger to store.</returns>
    public Trigger New(string targetPath, bool isPlan, DateTimeOffset now) => Type switch
    {
        "email" => new EmailTrigger
        {
            TargetPath = targetPath,
            Kind = isPlan ? PlanKind : TestKind,
            ProfileId = isPlan ? "" : ProfileId,
            IntegrationId = IntegrationId,
            Match = Match,
        },
        "files" => new FileWatchTrigger
        {
            TargetPath = targetPath,
            Kind = isPlan ? PlanKind : TestKind,
            ProfileId = isPlan ? "" : ProfileId,
            Paths = [.. Watched],
            Match = WatchMatch,
        },
        _ => new ClockTrigger
        {
            TargetPath = targetPath,
            Kind = isPlan ? PlanKind : TestKind,
            ProfileId = isPlan ? "" : ProfileId,
            Mode = Mode,
            DailyTime = Time,
            Weekdays = [.. Weekdays],
            EveryMinutes = Interval,
            ArmedUtc = now,
        },
    };

    /// <summary>
    /// An update form applied onto an existing trigger: the type and target keep, the fields the form names
    /// change.
    /// </summary>
    /// <param name="current">The stored trigger.</param>
    /// <param name="now">The instant armed (a clock's first cadence counts from it).</param>
    /// <returns>The changed trigger.</returns>
    public Trigger ApplyTo(Trigger current, DateTimeOffset now)
    {
        // A plan never carries a profile, so an update onto a plan trigger drops whatever profile
        // the form names; the stored Kind decides, not the form.
        var profile = current.Kind == PlanKind ? "" : ProfileId;
        // The type of the stored trigger is kept: a form of another type only changes the fields
        // this type has, and an unknown subtype is returned unchanged.
        return current switch
        {
            ClockTrigger clock => clock with
            {
                ProfileId = profile,
                Mode = Mode,
                DailyTime = Time,
                Weekdays = [.. Weekdays],
                EveryMinutes = Interval,
                ArmedUtc = now,
            },
            EmailTrigger mail => mail.Retargeted(IntegrationId, Match, profile),
            FileWatchTrigger watch => watch.Retargeted([.. Watched], WatchMatch, profile),
            _ => current,
        };
    }

    /// <summary>
    /// Stored as 24-hour "HH:mm" in the invariant culture, so 9:05 becomes "09:05" whatever the
    /// machine's locale.
    /// </summary>
    private string Time => DailyTime.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Out-of-range cadences are clamped rather than refused: 2 becomes 5, 3000 becomes 1440, 0 or
    /// negative becomes 5.
    /// </summary>
    private int Interval => Math.Clamp(EveryMinutes, MinEveryMinutes, MaxEveryMinutes);
}
