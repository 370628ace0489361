using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Dreaming;

/// <summary>How an applied edit turned out on the re-run.</summary>
public static class DreamOutcome
{
    /// <summary>
    /// Judges the statuses of the runs made after the edit against the baseline
    /// pass rate.
    /// </summary>
    /// <remarks>
    /// <see cref="EditOutcome.Helped"/> when every post-apply run passed or their pass
    /// rate is above the baseline's; <see cref="EditOutcome.Hurt"/> when it is not.
    ///
    /// <see cref="EditOutcome.Inconclusive"/> when there is nothing to compare against
    /// (<paramref name="baselineTotal"/> is 0) or when another edit was applied to the
    /// same file in between (<paramref name="changedByOthers"/>).
    /// <see cref="EditOutcome.Pending"/> when no post-apply runs exist yet.
    /// </remarks>
    public static EditOutcome Decide(
        int baselinePassed,
        int baselineTotal,
        IReadOnlyList<string> postStatuses,
        bool changedByOthers
    )
    {
        // Checked before the post-run count, so a zero baseline is Inconclusive even with no
        // post-apply runs.
        if (baselineTotal == 0)
        {
            return EditOutcome.Inconclusive;
        }

        if (postStatuses.Count == 0)
        {
            return EditOutcome.Pending;
        }

        // Checked after Pending, so a file changed by others still reports Pending until runs
        // exist.
        if (changedByOthers)
        {
            return EditOutcome.Inconclusive;
        }

        var baselineRate = (double)baselinePassed / baselineTotal;
        var postRate = (double)postStatuses.Count(TestResultStatus.IsPassing) / postStatuses.Count;
        // A full pass counts as Helped even when the baseline was also 100%.
        if (postRate >= 1.0)
        {
            return EditOutcome.Helped;
        }

        // An equal rate counts as Hurt: baseline 2 of 4 (0.5) and post 1 of 2 (0.5) gives Hurt.
        return postRate <= baselineRate ? EditOutcome.Hurt : EditOutcome.Helped;
    }
}
