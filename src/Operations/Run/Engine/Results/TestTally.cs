namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The counts of a set of test results by status word, and the rates read from them: the pass rate over the
/// decided tests (passed, warning, failed) and the share of conclusive results. Setup and teardown rows are
/// named <c>{folder}_setup</c> / <c>{folder}_teardown</c> and count only when they failed.
/// </summary>
public sealed record TestTally(int Passed, int Warnings, int Failed, int Skipped, int Unclear, int Broken, int Blocked)
{
    public static Func<string, string> SetupName { get; } = folder => folder + "_setup";

    public static Func<string, string> TeardownName { get; } = folder => folder + "_teardown";

    public static bool IsLifecycleName(string name) =>
        name.EndsWith("_setup", StringComparison.Ordinal) || name.EndsWith("_teardown", StringComparison.Ordinal);

    /// <summary>Whether a row counts in a tally: every test row, and a setup or teardown row only when it failed.</summary>
    public static bool Counts(string name, string status) => !IsLifecycleName(name) || TestResultStatus.IsFailure(status);

    public static TestTally Of(IEnumerable<(string Name, string Status)> rows) =>
        Of(rows.Where(r => Counts(r.Name, r.Status)).Select(r => r.Status));

    public static TestTally Of(IEnumerable<string> statuses)
    {
        var s = statuses.Select(TestResultStatus.Normalize).ToList();
        int N(string word) => s.Count(x => x == word);
        return new TestTally(N(TestResultStatus.Passed), N(TestResultStatus.Warning), N(TestResultStatus.Failed),
            N(TestResultStatus.Skipped), N(TestResultStatus.Unclear), N(TestResultStatus.Broken), N(TestResultStatus.Blocked));
    }

    public int Total => Passed + Warnings + Failed + Skipped + Unclear + Broken + Blocked;

    /// <summary>Tests that reached a pass/fail decision: the pass rate's base.</summary>
    public int Decided => Passed + Warnings + Failed;

    public int PassRateBase => Decided;

    /// <summary>Tests that ran (all but skipped and blocked).</summary>
    public int Executed => Total - Skipped - Blocked;

    public int NotConclusive => Unclear + Broken + Blocked;

    /// <summary>Passing (passed or warning) share of the decided tests as a whole percentage; null with none decided.</summary>
    public int? PassRate => Decided == 0 ? null : (int)Math.Round(100.0 * (Passed + Warnings) / Decided);

    /// <summary>Share of all results that are conclusive, as a whole percentage; null with no results.</summary>
    public int? ConclusiveShare => Total == 0 ? null : (int)Math.Round(100.0 * (Total - NotConclusive) / Total);

    public bool AllGreen => Total > 0 && Failed == 0 && NotConclusive == 0;

    /// <summary>A failed or broken test: the run has a defect.</summary>
    public bool HasDefect => Failed > 0 || Broken > 0;

    /// <summary>A warning, unclear or blocked result someone has to look at.</summary>
    public bool NeedsAttention => Warnings > 0 || Unclear > 0 || Blocked > 0;
}
