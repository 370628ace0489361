namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The conversions between <see cref="TestOutcome"/>, the report's status words (<see cref="TestResultStatus"/>)
/// and the phase-end words (<see cref="PhaseWire"/>), and the texts read from a <see cref="TestTally"/>.
/// </summary>
public static class TestOutcomes
{
    private const string Dash = "—";

    /// <summary>The report's status word of an outcome; null for the live states that have none.</summary>
    public static string? ReportWire(TestOutcome outcome) => outcome switch
    {
        TestOutcome.Passed => TestResultStatus.Passed,
        TestOutcome.Warning => TestResultStatus.Warning,
        TestOutcome.Failed => TestResultStatus.Failed,
        TestOutcome.Broken => TestResultStatus.Broken,
        TestOutcome.Blocked => TestResultStatus.Blocked,
        TestOutcome.Skipped => TestResultStatus.Skipped,
        TestOutcome.Unclear => TestResultStatus.Unclear,
        _ => null,
    };

    /// <summary>The outcome of a report status word (any case, "WARN" too); null for an unknown word.</summary>
    public static TestOutcome? FromReportVerdict(string? status) => TestResultStatus.Normalize(status) switch
    {
        TestResultStatus.Passed => TestOutcome.Passed,
        TestResultStatus.Warning => TestOutcome.Warning,
        TestResultStatus.Failed => TestOutcome.Failed,
        TestResultStatus.Broken => TestOutcome.Broken,
        TestResultStatus.Blocked => TestOutcome.Blocked,
        TestResultStatus.Skipped => TestOutcome.Skipped,
        TestResultStatus.Unclear => TestOutcome.Unclear,
        _ => null,
    };

    /// <summary>The outcome of a phase-end word ("pass", "fail", "skipped", "blocked"); null while running or unknown.</summary>
    public static TestOutcome? FromPhaseEnd(string? status) => status switch
    {
        "pass" => TestOutcome.Passed,
        "fail" => TestOutcome.Failed,
        "skipped" => TestOutcome.Skipped,
        "blocked" => TestOutcome.Blocked,
        _ => null,
    };

    public static bool IsConclusive(TestOutcome outcome) => ReportWire(outcome) is { } word && TestResultStatus.IsConclusive(word) == true;

    public static bool IsFailure(TestOutcome outcome) => ReportWire(outcome) is { } word && TestResultStatus.IsFailure(word);

    /// <summary>An act shows as failed when its outcome is a failure, or, with no outcome, when it had errors.</summary>
    public static bool IsFailedAct(TestOutcome? outcome, int errors) => outcome is { } o ? IsFailure(o) : errors > 0;

    /// <summary>The outcome's word as shown to people ("Passed", "Unclear").</summary>
    public static string StatusWord(TestOutcome outcome) => outcome.ToString();

    /// <summary>One outcome for a whole run: a defect fails it, what needs a look warns, otherwise it passed.</summary>
    public static TestOutcome OfRun(TestTally tally) =>
        tally.HasDefect ? TestOutcome.Failed : tally.NeedsAttention ? TestOutcome.Warning : TestOutcome.Passed;

    public static string PassRateText(TestTally tally) =>
        tally.PassRate is { } rate ? $"{rate}% ({tally.Passed + tally.Warnings}/{tally.Decided})" : Dash;

    public static string ConclusiveText(TestTally tally) =>
        tally.ConclusiveShare is { } share ? $"{share}% ({tally.Total - tally.NotConclusive}/{tally.Total})" : Dash;

    /// <summary>"5 tests: 3 passed, 1 failed, 1 unclear" — the counts that are not zero.</summary>
    public static string Describe(TestTally tally)
    {
        var parts = new (int N, string Word)[]
        {
            (tally.Passed, "passed"), (tally.Warnings, "with warnings"), (tally.Failed, "failed"), (tally.Skipped, "skipped"),
            (tally.Unclear, "unclear"), (tally.Broken, "broken"), (tally.Blocked, "blocked"),
        }.Where(p => p.N > 0).Select(p => $"{p.N} {p.Word}");
        var noun = tally.Total == 1 ? "1 test" : $"{tally.Total} tests";
        return $"{noun}: {string.Join(", ", parts)}";
    }
}
