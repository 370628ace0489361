using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Operations.Run.Components.Runs;

public sealed record RunFilter(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    IReadOnlyList<RunKind>? Kinds = null,
    IReadOnlyList<RunSource>? Sources = null,
    IReadOnlyList<RunOutcome>? Outcomes = null)
{
    public IReadOnlyList<RunKind> Kind => Kinds ?? [];

    public IReadOnlyList<RunSource> Source => Sources ?? [];

    public IReadOnlyList<RunOutcome> Outcome => Outcomes ?? [];

    public bool IsEmpty => NoWindow && NoGroups;

    public static readonly RunFilter None = new();

    /// <summary>
    /// Lists compare by element order, so the same kinds chosen in a different order are unequal;
    /// Toggle appends, so order follows the clicks.
    /// </summary>
    public bool Equals(RunFilter? other) =>
        other != null &&
        SameWindow(other) &&
        SameGroups(other);

    /// <summary>
    /// Hashes only list counts, which stays consistent with Equals because equal sequences have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(From, To, Kind.Count, Source.Count, Outcome.Count);

    private bool SameWindow(RunFilter other) => From == other.From && To == other.To;

    private bool SameGroups(RunFilter other) =>
        Kind.SequenceEqual(other.Kind) &&
        Source.SequenceEqual(other.Source) &&
        Outcome.SequenceEqual(other.Outcome);

    private bool NoWindow => From == null && To == null;
    private bool NoGroups => Kind.Count == 0 && Source.Count == 0 && Outcome.Count == 0;

    public RunFilter With(RunKind value, bool on) => this with { Kinds = Toggle(Kind, value, on) };

    public RunFilter With(RunSource value, bool on) => this with { Sources = Toggle(Source, value, on) };

    public RunFilter With(RunOutcome value, bool on) => this with { Outcomes = Toggle(Outcome, value, on) };

    private static IReadOnlyList<T> Toggle<T>(IReadOnlyList<T> current, T value, bool on)
    {
        // Removing any existing copy before re-adding keeps each value at most once, so toggling
        // on twice does not duplicate it.
        List<T> next = [.. current.Where(v => !EqualityComparer<T>.Default.Equals(v, value))];
        if (on) next.Add(value);
        return next;
    }

    /// <summary>Whether the run falls in the window and in every chosen group (an empty group takes all).</summary>
    public bool Matches(RunSummary run) =>
        InWindow(run.StartedAt) &&
        (Kind.Count == 0 || Kind.Contains(KindOf(run))) &&
        (Source.Count == 0 || run.Source is { } source && Source.Contains(source)) &&
        (Outcome.Count == 0 || OutcomesOf(run).Any(Outcome.Contains));

    private bool InWindow(DateTimeOffset? timestamp)
    {
        if (From == null && To == null) return true;
        // Once a window is set, runs without a timestamp are excluded.
        if (timestamp is not { } at) return false;
        if (From != null && at < From) return false;
        // Both bounds are inclusive.
        return !(To != null && at > To);
    }

    public static RunKind KindOf(RunSummary run) =>
        string.IsNullOrEmpty(run.Plan) ? RunKind.Test : RunKind.Plan;

    public static IReadOnlyList<RunOutcome> OutcomesOf(RunSummary run)
    {
        RunStats? stats = run.Stats;
        // Missing stats or zero tests give no outcomes, so such a run matches no outcome filter.
        if (stats is not { Total: > 0 }) return [];

        List<RunOutcome> outcomes = [];
        // A run can carry several outcomes at once, e.g. failures and skipped together.
        if (stats.AllGreen) outcomes.Add(RunOutcome.Passed);
        if (stats.Failed > 0) outcomes.Add(RunOutcome.Failures);
        if (stats.Broken > 0) outcomes.Add(RunOutcome.Broken);
        if (stats.Warnings > 0) outcomes.Add(RunOutcome.Warnings);
        if (stats.Unclear > 0) outcomes.Add(RunOutcome.Unclear);
        if (stats.Blocked > 0) outcomes.Add(RunOutcome.Blocked);
        if (stats.Skipped > 0) outcomes.Add(RunOutcome.Skipped);
        return outcomes;
    }

    public static IReadOnlyList<RunSource> SourcesIn(IEnumerable<RunSummary> runs)
    {
        HashSet<RunSource> present = [.. runs.Select(r => r.Source).OfType<RunSource>()];
        // Keeps enum declaration order instead of the order the runs arrive in, so the list stays
        // stable.
        return [.. Enum.GetValues<RunSource>().Where(present.Contains)];
    }
}
