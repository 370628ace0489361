using System.Globalization;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Fires a run on a daily wall-clock schedule (e.g. 17:00 every day, or Mon/Tue/Fri).
/// Time-of-day and weekdays are interpreted in the machine's local time zone.
/// </summary>
/// <remarks>
/// Missed-while-offline policy: a daily slot that passed while the app was not running fires once when the trigger is
/// next evaluated on that day; slots of earlier days are never caught up. Enabling the trigger arms it: slots before
/// the arming moment never fire.
/// </remarks>
public sealed record ClockTrigger : Trigger
{
    private const int MinutesPerHour = 60;
    private const int DaysPerWeek = 7;

    /// <summary><c>"daily"</c> = at a specific time of day on the selected weekdays. <c>"interval"</c> = every fixed number of minutes.</summary>
    public string Mode { get; init; } = "daily";

    /// <summary>Time of day (local), e.g. "17:00". When <see cref="Mode"/> is <c>"interval"</c>, set <see cref="EveryMinutes"/> instead.</summary>
    public string DailyTime { get; init; } = "09:00";

    /// <summary>Days to run on, e.g. Mon–Fri. Only used when <see cref="Mode"/> is <c>"daily"</c>.</summary>
    public IReadOnlyList<DayOfWeek> Weekdays { get; init; } = [ DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday ];

    /// <summary>Fire every N minutes instead of at a time of day. Only used when <see cref="Mode"/> is <c>"interval"</c>.</summary>
    public int EveryMinutes { get; init; } = MinutesPerHour;

    /// <summary>
    /// When the daily schedule was last armed (UTC). Absent/null = due immediately (backward compatible).
    /// Slots before this moment never fire.
    /// </summary>
    public DateTimeOffset? ArmedUtc { get; init; }

    public override Trigger WithEnabled(bool enabled)
    {
        // Arming happens only on a disabled-to-enabled transition, so re-enabling an already
        // enabled trigger keeps its old anchor and doesn't push back slots that are already due.
        return enabled && !Enabled
            ? this with { Enabled = true, ArmedUtc = DateTimeOffset.UtcNow }
            : this with { Enabled = enabled };
    }

    private bool PrecedesArming(DateTimeOffset slotLocal)
    {
        if (ArmedUtc is { } anchor)
        {
            // The anchor is converted to local time so that it compares against slots built from
            // the local date and time of day.
            return slotLocal < anchor.ToLocalTime();
        }

        return false;
    }

    /// <summary>The next moment this trigger should become due, given the current local date/time.</summary>
    public DateTimeOffset? NextDue(DateTimeOffset nowLocal)
    {
        if (!Enabled)
        {
            return null;
        }

        return Mode == "interval" ? NextInterval(nowLocal) : NextDaily(nowLocal);
    }

    private DateTimeOffset? NextInterval(DateTimeOffset nowLocal)
    {
        if (LastRunUtc is not { } last)
        {
            // With no previous run the interval fires at once, so the next due time is now.
            return nowLocal;
        }

        var next = last.ToLocalTime() + TimeSpan.FromMinutes(EveryMinutes);
        // An overdue run is clamped to now, so after downtime this returns now rather than a past
        // time. For example, a run at 08:00 every 60 minutes checked at 10:30 gives 10:30, not
        // 09:00.
        return next < nowLocal ? nowLocal : next;
    }

    private DateTimeOffset? NextDaily(DateTimeOffset nowLocal)
    {
        // An unparsable time or no selected weekdays means nothing is ever due, so there is no
        // next time.
        if (!TimeSpan.TryParse(DailyTime, CultureInfo.InvariantCulture, out var time) || Weekdays.Count == 0)
        {
            return null;
        }

        /* Walk today (if today & time hasn't passed) then subsequent days until we find a selected weekday. */
        for (var offset = 0; offset <= DaysPerWeek; offset++)
        {
            var day = nowLocal.Date.AddDays(offset);
            if (!Weekdays.Contains(day.DayOfWeek))
            {
                continue;
            }

            // The offset comes from the machine's local zone on that day, so a slot across a DST
            // change gets that day's offset.
            var slot = new DateTimeOffset(day.Add(time));
            if (slot < nowLocal)
            {
                continue;
            }

            /* A slot already represented by the last run doesn't count as the next due time – otherwise a daily
               schedule would immediately re-fire after today's run instead of rolling to the next selected weekday. */
            if (offset == 0 && LastRunUtc is { } ranUtc && ranUtc.ToLocalTime().Date == day)
            {
                continue;
            }

            if (PrecedesArming(slot))
            {
                continue;
            }

            return slot;
        }

        return null;
    }

    /// <summary>True when this trigger is due to fire at <paramref name="nowLocal"/> and hasn't already fired for today's slot.</summary>
    public bool IsDue(DateTimeOffset nowLocal)
    {
        if (!Enabled)
        {
            return false;
        }

        if (Mode == "interval")
        {
            // A non-positive interval would make every check due, so it never fires.
            if (EveryMinutes < 1)
            {
                return false;
            }

            // The interval is measured in UTC from the last run, not from nowLocal, so local clock
            // or zone changes don't shift it.
            return LastRunUtc is not { } lastInterval
                /* the very first occurrence counts the moment the trigger is enabled, even if that's long after startup */
                ? true
                : DateTimeOffset.UtcNow - lastInterval >= TimeSpan.FromMinutes(EveryMinutes);
        }

        if (!Weekdays.Contains(nowLocal.DayOfWeek))
        {
            return false;
        }

        if (!TimeSpan.TryParse(DailyTime, CultureInfo.InvariantCulture, out var time))
        {
            return false;
        }

        // A slot that passed earlier today is still due until it has run. This is the catch-up
        // that happens once per day.
        if (nowLocal.TimeOfDay < time)
        {
            return false;
        }

        // Today's slot is rebuilt at the configured time rather than using now, so arming after
        // the slot suppresses it for the whole day.
        if (PrecedesArming(new DateTimeOffset(nowLocal.Date.Add(time))))
        {
            return false;
        }

        // One run per local calendar day: any run earlier today, even before the slot, blocks the
        // slot.
        return LastRunUtc is not { } last || last.ToLocalTime().Date != nowLocal.Date;
    }

    public string CadenceText()
    {
        if (Mode == "interval")
        {
            // Whole hours are shown in hours. For example, 120 gives "every 2h" and 90 gives
            // "every 90min".
            return EveryMinutes % 60 == 0 && EveryMinutes >= 60 ? $"every {EveryMinutes / 60}h" : $"every {EveryMinutes}min";
        }

        var days = Weekdays.Count switch
        {
            0 => "never",
            7 => "every day",
            _ => string.Join(", ", Weekdays.OrderBy(d => ((int)d + 6) % DaysPerWeek).Select(d => d.ToString()[..3])),
        };
        return $"{DailyTime} · {days}";
    }
}
