using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;

/// <summary>
/// The Blazor-side lookups over <see cref="TestOutcome"/>. <see cref="TestOutcomes.Resolve"/>
/// turns a finished test's signals into one verdict; these map that verdict to a wire name, a label
/// and the sidebar's tinting class.
/// </summary>
/// <remarks>
/// The wire strings are <c>pending · running · pass · warning · fail · broken · blocked · skipped ·
/// stopped</c>, one per enum member.
/// </remarks>
public static class TestOutcomeDisplay
{
    /// <summary>
    /// The test outcome behind a wire status (matched case-insensitively), or null for a status
    /// that is not one of the wire names.
    /// </summary>
    public static TestOutcome? FromConvoWire(string? convo)
    {
        // Wire names are stored lower-case and the reverse map compares ordinally, so lowering
        // first is what makes "PASS" or "Pass" match; an empty or unknown status gives null.
        return convo is not null && ConvoWires.TryGetValue(convo.ToLowerInvariant(), out TestOutcome outcome)
            ? outcome
            : null;
    }

    /// <summary>
    /// The wire status for this outcome, falling back to "pass" for an unmapped value.
    /// </summary>
    public static string ConvoWire(TestOutcome outcome)
    {
        // Every enum member is mapped, so the "pass" fallback only applies to a value cast from an
        // integer outside the enum.
        return ConvoWireOf.GetValueOrDefault(outcome, "pass");
    }

    /// <summary>
    /// The sentence-case label the studio shows for a verdict ("Warning", "Stopped", …).
    /// </summary>
    public static string ConvoLabel(TestOutcome outcome)
    {
        // An unmapped value gives an empty label rather than throwing, so a render never fails on
        // it.
        return ConvoLabels.GetValueOrDefault(outcome, "");
    }

    /// <summary>
    /// The lower-case tally name — "passed", "failed", "broken", "skipped", "warning", ….
    /// </summary>
    public static string TallyLabel(TestOutcome outcome)
    {
        return TallyLabels.GetValueOrDefault(outcome, "");
    }

    /// <summary>
    /// The sidebar card's per-status tint — the outcome's dot hue, and muted for "no verdict".
    /// </summary>
    public static string SidebarClass(TestOutcome? outcome) => outcome switch
    {
        TestOutcome.Passed => "bridavan-st--pass",
        TestOutcome.Warning => "bridavan-st--warning",
        TestOutcome.Failed => "bridavan-st--fail",
        TestOutcome.Broken => "bridavan-st--broken",
        TestOutcome.Blocked or TestOutcome.Skipped or TestOutcome.Stopped => "bridavan-st--skipped",
        _ => "text-zinc-500",
    };

    /// <summary>
    /// The verdict behind a grouped "Run" act — the outcome named by its source row's status, or
    /// otherwise the one <see cref="TestOutcomes.Resolve"/> derives from the act's signals.
    /// </summary>
    public static TestOutcome OfAct(GroupedAct act, bool isLive)
    {
        // A status the wire map recognises wins outright; Resolve runs only when the row is
        // missing or its status is unknown.
        return FromConvoWire(act.Source?.Status)
            ?? TestOutcomes.Resolve(null, act.Source is not null,
                act.Predicted, isLive, act.Failed ? TestOutcome.Failed : null);
    }

    private static readonly Dictionary<TestOutcome, string> ConvoWireOf = new()
    {
        [TestOutcome.Pending] = "pending",
        [TestOutcome.Running] = "running",
        [TestOutcome.Passed] = "pass",
        [TestOutcome.Warning] = "warning",
        [TestOutcome.Failed] = "fail",
        [TestOutcome.Broken] = "broken",
        [TestOutcome.Blocked] = "blocked",
        [TestOutcome.Skipped] = "skipped",
        [TestOutcome.Stopped] = "stopped",
    };

    /// <summary>
    /// Built from ConvoWireOf so the two directions cannot drift; ToDictionary throws at type load
    /// if two members ever share a wire name.
    /// </summary>
    private static readonly Dictionary<string, TestOutcome> ConvoWires =
        ConvoWireOf.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    private static readonly Dictionary<TestOutcome, string> ConvoLabels = new()
    {
        [TestOutcome.Pending] = "Pending",
        [TestOutcome.Running] = "Running",
        [TestOutcome.Passed] = "Pass",
        [TestOutcome.Warning] = "Warning",
        [TestOutcome.Failed] = "Fail",
        [TestOutcome.Broken] = "Broken",
        [TestOutcome.Blocked] = "Blocked",
        [TestOutcome.Skipped] = "Skipped",
        [TestOutcome.Stopped] = "Stopped",
    };

    /// <summary>
    /// Pass and Fail read "passed" and "failed" here, unlike their wire names; the other tally
    /// names equal the wire names.
    /// </summary>
    private static readonly Dictionary<TestOutcome, string> TallyLabels = new()
    {
        [TestOutcome.Pending] = "pending",
        [TestOutcome.Running] = "running",
        [TestOutcome.Passed] = "passed",
        [TestOutcome.Warning] = "warning",
        [TestOutcome.Failed] = "failed",
        [TestOutcome.Broken] = "broken",
        [TestOutcome.Blocked] = "blocked",
        [TestOutcome.Skipped] = "skipped",
        [TestOutcome.Stopped] = "stopped",
    };
}
