using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;

/// <summary>Builds the conversation's test strip: one tile per test of the run, in run order.</summary>
public static class TestTiles
{
    /// <summary>
    /// The planned tests when the run declared them (the n-th test act belongs to the n-th test),
    /// otherwise the acts that come from a test. A tile's outcome is the verdict known for the test,
    /// else its act's recorded status; an act without one is running when it is the active act,
    /// failed when it failed, and a test not reached yet is pending.
    /// </summary>
    public static IReadOnlyList<TestTile> Build(
        IReadOnlyList<string>? plannedTests,
        IReadOnlyList<GroupedAct> acts,
        int? activeActId,
        IReadOnlyDictionary<string, TestOutcome>? plannedOutcomes)
    {
        var testActs = acts.Where(a => a.Id > 0).ToList();
        if (plannedTests is not { Count: > 0 })
        {
            return [.. testActs.Where(a => a.Source is not null).Select(a => new TestTile(a.Intent, Outcome(a, activeActId), a.Id))];
        }

        var tiles = new List<TestTile>(plannedTests.Count);
        for (var i = 0; i < plannedTests.Count; i++)
        {
            var act = i < testActs.Count ? testActs[i] : null;
            var known = plannedOutcomes is not null && plannedOutcomes.TryGetValue(plannedTests[i], out var o) ? o : (TestOutcome?)null;
            tiles.Add(new TestTile(plannedTests[i], known ?? (act is null ? TestOutcome.Pending : Outcome(act, activeActId)), act?.Id));
        }

        return tiles;
    }

    private static TestOutcome Outcome(GroupedAct act, int? activeActId) =>
        TestOutcomeDisplay.FromConvoWire(act.Source?.Status)
        ?? (act.Id == activeActId ? TestOutcome.Running : act.Failed ? TestOutcome.Failed : TestOutcome.Pending);
}
