using System.Globalization;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The run history as the lists show it: newest first, narrowed by the search, the most recent runs unless all are
/// asked for, and grouped by day.
/// </summary>
public static class RunHistoryList
{
    /// <summary>How many runs the history shows before "Show all".</summary>
    public const int RecentLimit = 8;

    /// <summary>Today, on this computer's calendar.</summary>
    public static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Newest first; runs of unknown start go last, by folder name.</summary>
    public static List<RunSummary> NewestFirst(List<RunSummary> runs) =>
        [.. runs.OrderByDescending(r => r.StartedAt.HasValue).ThenByDescending(r => r.StartedAt)
            .ThenByDescending(r => r.Folder, StringComparer.Ordinal)];

    /// <summary>The runs the search matches; all of them without a search.</summary>
    public static IReadOnlyList<RunSummary> Matching(IReadOnlyList<RunSummary> runs, RunSearch search) =>
        search.IsActive ? [.. runs.Where(search.Matches)] : runs;

    /// <summary>
    /// The day groups to show: every run when <paramref name="all"/>, else the <see cref="RecentLimit"/> newest — and the
    /// selected run besides, so it never disappears from the list that selects it.
    /// </summary>
    public static IEnumerable<RunHistoryGroup> Visible(IReadOnlyList<RunSummary> runs, RunSummary? selected, bool all, DateOnly today)
    {
        var shown = all ? runs : [.. runs.Take(RecentLimit)];
        if (!all && selected is not null && !shown.Contains(selected) && runs.Contains(selected))
            shown = [.. shown, selected];
        return shown
            .GroupBy(r => DayLabel(r, today))
            .Select(g => new RunHistoryGroup(g.Key, [.. g]));
    }

    /// <summary>When the run started, as the list says it: the time for today's and yesterday's, else the date.</summary>
    public static string When(RunSummary run, DateOnly today)
    {
        if (run.StartedAt is not { } started) return "";
        var local = started.ToLocalTime();
        var day = DateOnly.FromDateTime(local.DateTime);
        if (day == today) return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (day == today.AddDays(-1)) return "yesterday " + local.ToString("HH:mm", CultureInfo.InvariantCulture);
        return day.Year == today.Year
            ? local.ToString("MMM d", CultureInfo.InvariantCulture)
            : local.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    private static string DayLabel(RunSummary run, DateOnly today)
    {
        if (run.StartedAt is not { } started) return "Earlier";
        var day = DateOnly.FromDateTime(started.ToLocalTime().DateTime);
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        return day > today.AddDays(-7) ? "This week" : "Earlier";
    }
}
