using System.Text.Json;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// One stored schedule — a picked file/plan + when to run it — from <c>schedules.json</c>. It
/// carries a <c>TargetPath</c>, so unlike a calendar slot it's project-level, not per-date.
/// </summary>
public sealed class RunSchedule
{
    public string Id { get; set; }
    public string TargetPath { get; set; }
    public string Kind { get; set; }
    public string? ProfileId { get; set; }
    public string Mode { get; set; }
    public string DailyTime { get; set; }
    public List<DayOfWeek> Weekdays { get; set; }
    public int EveryMinutes { get; set; }
    public bool Enabled { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public string? LastOutcome { get; set; }

    /// <summary>
    /// When this schedule is next due, at or after <paramref name="nowLocal"/>; <c>null</c> for
    /// a disabled schedule or one with no valid daily time/weekdays. The same arithmetic
    /// <see cref="IsDue"/> is based on, as a point in time — so a calendar preview of weekly
    /// run dots can't disagree with what the scheduler will actually fire.
    /// </summary>
    public DateTime? NextDue(DateTime nowLocal)
    {
        if (!Enabled) return null;

        if (Mode == "interval")
        {
            if (LastRunUtc is not { } last) return nowLocal; // due now → fires on the next tick
            // LastRunUtc is turned into local time so the sum compares with nowLocal. For example,
            // a last run at 09:00 local with EveryMinutes 30 is next due at 09:30.
            var next = last.ToLocalTime() + TimeSpan.FromMinutes(EveryMinutes);
            return next < nowLocal ? nowLocal : next;         // overdue (clock jumps) → due now
        }

        if (!TimeSpan.TryParse(DailyTime, out var time) || Weekdays.Count == 0) return null;

        // The window runs 0..7 inclusive because the eighth day is today's weekday again. That
        // covers today's only slot having passed or already run: Mondays 09:00, checked Monday
        // 10:00, gives next Monday 09:00.
        for (var ahead = 0; ahead <= 7; ahead++)
        {
            var day = nowLocal.Date.AddDays(ahead);
            if (!Weekdays.Contains(day.DayOfWeek)) continue;
            var at = day.Add(time);
            // An occurrence exactly at nowLocal counts as due; only earlier ones today are
            // skipped.
            if (at < nowLocal) continue;
            // Today's occurrence already ran (last run fell on this same local date) → skip to
            // the next matching weekday rather than reporting "due now".
            if (ahead == 0 && LastRunUtc is { } last && last.ToLocalTime().Date == day) continue;
            return at;
        }

        return null; // unreachable — a 7-day window always covers every weekday
    }

    /// <summary>Interval-mode due: the interval's elapsed since the last run. Daily-mode due: today's weekday,
    /// time reached, and not already run today (by local wall-clock day).</summary>
    public bool IsDue(DateTime nowLocal)
    {
        if (!Enabled) return false;

        if (Mode == "interval")
        {
            // A zero or negative interval is never due.
            if (EveryMinutes < 1) return false;
            return LastRunUtc is not { } lastLocal
                || (DateTime.UtcNow - lastLocal) >= TimeSpan.FromMinutes(EveryMinutes);
        }

        // Daily: weekday selected + now past the time + no run yet today (by local wall-clock day).
        if (!Weekdays.Contains(nowLocal.DayOfWeek)) return false;
        if (!TimeSpan.TryParse(DailyTime, out var time)) return false;
        if (nowLocal.TimeOfDay < time) return false;
        // Comparing local dates means a run at 23:30 yesterday doesn't block today's slot.
        if (LastRunUtc is { } last && last.ToLocalTime().Date == nowLocal.Date) return false;
        return true;
    }

    /// <summary>Compact human cadence.</summary>
    public string CadenceText()
    {
        if (Mode == "interval")
        {
            // Whole hours from 60 up read as hours: 120 gives "every 2h", 90 gives "every 90min",
            // and 0 gives "every 0min".
            if (EveryMinutes % 60 == 0 && EveryMinutes >= 60) { var hours = EveryMinutes / 60; return $"every {hours}h"; }
            return $"every {EveryMinutes}min";
        }

        if (Weekdays.Count == 7) return $"{DailyTime} · every day";
        if (Weekdays.Count == 0) return $"{DailyTime} · never";
        // DayOfWeek numbers Sunday as 0. Adding 6 mod 7 maps Monday to 0 and Sunday to 6.
        var ordered = Weekdays.OrderBy(day => ((int)day + 6) % 7) // Monday first, Sunday last
            .Select(day => day.ToString()[..3]);
        return $"{DailyTime} · {string.Join(", ", ordered)}";
    }
}

/// <summary>
/// Per-project scheduled-run storage (<c>schedules.json</c>): read when a project binds,
/// written on Save. Only the store + file format + project rebind live here.
/// </summary>
public sealed class ScheduleBinder : IDisposable
{
    private const string FileName = "schedules.json";
    private const int CurrentVersion = 1;

    /// <summary>
    /// Reading and writing share these options, so the camelCase keys round-trip. Weekdays are
    /// stored as DayOfWeek numbers, with Sunday as 0.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly ProjectManager _projects;

    /// <summary>True when the bound schedules.json was written by a newer app version.</summary>
    private bool _newerFile;

    public ScheduleBinder(ProjectManager projects)
    {
        _projects = projects;
        // Subscribe before the first load so later project switches rebind. The Reload below
        // covers a project that is already open.
        _projects.Changed += OnProjectChanged;
        Reload();
    }

    /// <summary>The current project's schedules, in file order. Empty until one opens.</summary>
    public List<RunSchedule> Schedules { get; private set; } = [];

    /// <summary>Save needs an open project; Discard doesn't.</summary>
    public bool CanPersist => _projects.Current is not null && !_newerFile;

    /// <summary>
    /// True when an enabled schedule of this kind already targets this file (by project-relative
    /// path, case-insensitive), whatever its profile.
    /// </summary>
    public bool IsScheduled(string kind, string targetPath) =>
        Schedules.Any(sc => sc.Enabled && sc.Kind == kind
            && string.Equals(sc.TargetPath, targetPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fires after a successful save, and when the binding reloads for a new project.</summary>
    public event Action? Changed;

    /// <summary>
    /// Write <see cref="Schedules"/> to <c>{project}/schedules.json</c> — versioned envelope,
    /// camelCase keys. Throws when no project is open.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        var proj = _projects.Current
            ?? throw new InvalidOperationException("No project is open — can't persist schedules.");
        if (_newerFile)
            throw new InvalidOperationException("schedules.json is from a newer app version — not overwriting it.");
        var path = Path.Combine(proj.FullPath, FileName);
        // The whole list is written each time, replacing the file.
        var envelope = new Envelope { Version = CurrentVersion, Schedules = Schedules };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(envelope, JsonOptions), ct);
        // This is raised only once the write has finished; a failed or cancelled write throws
        // before reaching it.
        Changed?.Invoke();
    }

    private void OnProjectChanged() => Reload();

    private void Reload()
    {
        // Cleared first so a missing, malformed or too-new file never leaves the previous
        // project's schedules showing.
        Schedules = [];
        _newerFile = false;
        var proj = _projects.Current;
        if (proj is not null)
        {
            var path = Path.Combine(proj.FullPath, FileName);
            if (File.Exists(path))
            {
                try
                {
                    // A file without a version key reads as Version 0 and still loads.
                    var envelope = JsonSerializer.Deserialize<Envelope>(
                        File.ReadAllText(path), JsonOptions);
                    // A newer app's file we don't understand → leave empty rather than guess
                    // (and never rewrite it).
                    _newerFile = envelope?.Version > CurrentVersion;
                    if (envelope?.Schedules is { } loaded && envelope.Version <= CurrentVersion)
                        Schedules = loaded;
                }
                catch
                {
                    // Malformed schedules.json → start fresh, never refuse the project over a
                    // bad data file.
                }
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Detach so project changes stop reloading this disposed instance.
    /// </summary>
    public void Dispose() => _projects.Changed -= OnProjectChanged;

    /// <summary>schedules.json envelope: the version keeps files from a newer app from being
    /// misread.</summary>
    private sealed class Envelope
    {
        public int Version { get; set; }
        public List<RunSchedule> Schedules { get; set; }
    }
}
