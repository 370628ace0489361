using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The controls above the Runs list, as one immutable value.
/// </summary>
/// <remarks>
/// The view keeps one of these and replaces it whole.
/// </remarks>
public sealed record RunFilter(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    IReadOnlyList<RunKind>? Kinds = null,
    IReadOnlyList<RunSource>? Sources = null,
    IReadOnlyList<RunOutcome>? Outcomes = null)
{
    /// <summary>
    /// A missing list reads as an empty one, so callers never null-check a group.
    /// </summary>
    public IReadOnlyList<RunKind> Kind => Kinds ?? Array.Empty<RunKind>();
    public IReadOnlyList<RunSource> Source => Sources ?? Array.Empty<RunSource>();
    public IReadOnlyList<RunOutcome> Outcome => Outcomes ?? Array.Empty<RunOutcome>();
    public bool IsEmpty => NoWindow && NoGroups;

    /// <summary>
    /// Equality is by value over the group contents in order, so [A, B] and [B, A] are different
    /// filters.
    /// </summary>
    public bool Equals(RunFilter? other) =>
        other is not null
        && SameWindow(other)
        && SameGroups(other);

    /// <summary>
    /// Hashing only the group counts keeps equal filters hashing alike, since equal lists have
    /// equal counts; different filters with the same counts only collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        From, To,
        Kind.Count, Source.Count, Outcome.Count);

    private bool SameWindow(RunFilter other) =>
        From == other.From && To == other.To;

    private bool SameGroups(RunFilter other) =>
        Kind.SequenceEqual(other.Kind) &&
        Source.SequenceEqual(other.Source) &&
        Outcome.SequenceEqual(other.Outcome);

    private bool NoWindow => From is null && To is null;
    private bool NoGroups => Kind.Count == 0 && Source.Count == 0 && Outcome.Count == 0;

    /// <summary>The same filter with one value in a group toggled on or off.</summary>
    public RunFilter With(RunKind value, bool on) => this with { Kinds = Toggle(Kind, value, on) };
    public RunFilter With(RunSource value, bool on) => this with { Sources = Toggle(Source, value, on) };
    public RunFilter With(RunOutcome value, bool on) => this with { Outcomes = Toggle(Outcome, value, on) };

    private static IReadOnlyList<T> Toggle<T>(IReadOnlyList<T> current, T value, bool on)
    {
        // Any existing copy is removed first, so turning a value on twice never duplicates it and
        // turning it off when absent changes nothing.
        var next = current.Where(v => !EqualityComparer<T>.Default.Equals(v, value)).ToList();
        // A value turned on goes to the end, so toggling order decides the list order that
        // equality compares.
        if (on) next.Add(value);
        return next;
    }

    private bool InWindow(DateTimeOffset? timestamp)
    {
        // With no window every run passes, even one without a timestamp.
        if (From is null && To is null) return true;
        // Once a bound is set, a run with no timestamp is left out.
        if (timestamp is not { } at) return false;
        if (From is { } from && at < from) return false;
        // Both ends are inclusive: a run exactly at From or at To is kept.
        return To is not { } until || at <= until;
    }

    /// <summary>
    /// Plans and tests share a folder, so the distinction is the run's rather than its location—which is
    /// why it is a filter on the run and not a folder to pick.
    /// </summary>
    public static RunKind KindOf(RunSummary run) =>
        string.IsNullOrEmpty(run.Plan) ? RunKind.Test : RunKind.Plan;

    /// <summary>The outcomes a run is holding, and only the ones.</summary>
    public static IReadOnlyList<RunOutcome> OutcomesOf(RunSummary run)
    {
        var stats = run.Stats;
        // Zero or negative totals count as no outcome, so such a run matches no outcome filter.
        if (stats is null || stats.Total <= 0) return Array.Empty<RunOutcome>();

        var outcomes = new List<RunOutcome>();
        // One run can hold several outcomes, for example failures and warnings at once.
        if (stats.AllGreen) outcomes.Add(RunOutcome.Passed);
        if (stats.Failed > 0) outcomes.Add(RunOutcome.Failures);
        if (stats.Broken > 0) outcomes.Add(RunOutcome.Broken);
        if (stats.Warnings > 0) outcomes.Add(RunOutcome.Warnings);
        return outcomes;
    }

    /// <summary>
    /// The sources that have shown up, in the order they are defined, so the control is no wider than the
    /// data behind it.
    /// </summary>
    public static IReadOnlyList<RunSource> SourcesIn(IEnumerable<RunSummary> runs)
    {
        // Declaration order comes from the enum, not from the order the runs arrive in.
        var seen = runs.Select(r => r.Source).ToHashSet();
        return Enum.GetValues<RunSource>().Where(seen.Contains).ToList();
    }

    /// <summary>No filter at all, which is what opens the page.</summary>
    public static readonly RunFilter None = new();
}
