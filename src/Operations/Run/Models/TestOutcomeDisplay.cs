using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;

/// <summary>The Blazor-side lookups over <see cref="TestOutcome"/>: the conversation's wire status of each verdict.</summary>
public static class TestOutcomeDisplay
{
    private static readonly Dictionary<TestOutcome, string> ConvoWireOf = new()
    {
        [TestOutcome.Pending] = "pending", [TestOutcome.Running] = "running", [TestOutcome.Passed] = "pass",
        [TestOutcome.Warning] = "warning", [TestOutcome.Failed] = "fail", [TestOutcome.Broken] = "broken",
        [TestOutcome.Blocked] = "blocked", [TestOutcome.Skipped] = "skipped", [TestOutcome.Stopped] = "stopped",
    };

    private static readonly Dictionary<string, TestOutcome> ConvoWires = ConvoWireOf.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    /// <summary>The outcome behind a wire status (any case), or null for a status that is no wire name.</summary>
    public static TestOutcome? FromConvoWire(string? convo) =>
        convo is not null && ConvoWires.TryGetValue(convo.ToLowerInvariant(), out var outcome) ? outcome : null;

    /// <summary>The sentence-case label shown for a verdict ("Pass", "Warning", …).</summary>
    public static string ConvoLabel(TestOutcome outcome) => outcome switch
    {
        TestOutcome.Passed => "Pass",
        TestOutcome.Failed => "Fail",
        _ => outcome.ToString(),
    };

    /// <summary>The status tone a verdict is drawn in; every outcome names a tone of the same name.</summary>
    public static BridaVan.DesignSystem.StatusTone Tone(TestOutcome outcome) => Enum.Parse<BridaVan.DesignSystem.StatusTone>(outcome.ToString());

    /// <summary>The tone of a verdict that may be unknown: no verdict is drawn neutral.</summary>
    public static BridaVan.DesignSystem.StatusTone Tone(TestOutcome? outcome) => outcome is { } o ? Tone(o) : BridaVan.DesignSystem.StatusTone.Neutral;

    /// <summary>The status dot of a run's overall verdict.</summary>
    public static string RunDot(TestOutcome outcome) => BridaVan.DesignSystem.StatusTones.DotClass(Tone(outcome));

    /// <summary>The outcomes a test report can record: those of the report's status words, in their order.</summary>
    public static IReadOnlyList<TestOutcome> RecordedOutcomes { get; } =
        [.. TestResultStatus.All.Select(TestOutcomes.FromReportVerdict).OfType<TestOutcome>()];

    /// <summary>What a recorded outcome means (the words of <see cref="TestOutcome"/>).</summary>
    public static string Description(TestOutcome outcome) => outcome switch
    {
        TestOutcome.Passed => "Completed successfully.",
        TestOutcome.Warning => "Passed, but with reservations worth a look.",
        TestOutcome.Failed => "An assertion was not satisfied.",
        TestOutcome.Skipped => "Excluded by tags or selection.",
        TestOutcome.Broken => "Infrastructure, setup or configuration failure. A broken test is not a product defect.",
        TestOutcome.Blocked => "Waiting on a dependency, or on a human decision.",
        TestOutcome.Unclear => "Execution ended ambiguously; needs human review.",
        _ => outcome.ToString(),
    };

    /// <summary>Who acts on an outcome that is not conclusive; empty for the conclusive ones.</summary>
    public static string WhoActs(TestOutcome outcome) => outcome switch
    {
        TestOutcome.Broken => "Whoever maintains the test setup: the environment, not the product, needs fixing.",
        TestOutcome.Blocked => "Whoever owns the dependency or the decision the test waits on.",
        TestOutcome.Unclear => "A person reads the report and decides.",
        _ => "",
    };

    /// <summary>The lower-case tally word: "passed", "failed", and otherwise the outcome's own name.</summary>
    public static string TallyLabel(TestOutcome outcome) => outcome.ToString().ToLowerInvariant();

    /// <summary>The wire status of an outcome.</summary>
    public static string ConvoWire(TestOutcome outcome) => ConvoWireOf.GetValueOrDefault(outcome, "pass");
}
