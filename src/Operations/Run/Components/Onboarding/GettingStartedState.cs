namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// Everything the guide needs to know, as cheap local facts, taken at a point in time. Progress is a pure
/// function of these.
/// </summary>
/// <param name="OpenedTest">A test has been opened.</param>
/// <param name="HasRuns">At least one run exists.</param>
/// <param name="IsRunning">A run is in progress.</param>
/// <param name="HasPassedRun">At least one run reached a passed verdict.</param>
/// <param name="ViewedResults">A run's results have been viewed.</param>
public sealed record GettingStartedFacts(
    bool OpenedTest,
    bool HasRuns,
    bool IsRunning,
    bool HasPassedRun,
    bool ViewedResults);

/// <summary>
/// Where the user stands: the steps satisfied so far, and the next one to do. <see cref="Next"/> is null when
/// the guide is done.
/// </summary>
/// <param name="Done">Steps already satisfied, for rendering ticks.</param>
/// <param name="Next">The step to do next, or null when all four are done.</param>
public sealed record GettingStartedProgress(
    IReadOnlySet<GettingStartedStep> Done,
    GettingStartedStep? Next)
{
    /// <summary>
    /// Complete exactly when every step in Steps is in Done.
    /// </summary>
    public bool IsComplete => Next is null;

    /// <summary>The single place progress is computed from facts.</summary>
    public static GettingStartedProgress From(GettingStartedFacts facts)
    {
        var done = new HashSet<GettingStartedStep>();
        // Having any run implies a test was opened, so this step counts as done even when the open
        // itself went unrecorded.
        if (facts.OpenedTest || facts.HasRuns)
        {
            done.Add(GettingStartedStep.OpenTest);
        }

        // A run still in progress does not yet count; a passed run counts regardless, so a new run
        // started after a pass never takes the tick back.
        if ((facts.HasRuns && !facts.IsRunning) || facts.HasPassedRun)
        {
            done.Add(GettingStartedStep.RunTest);
        }

        if (facts.HasPassedRun)
        {
            done.Add(GettingStartedStep.PassTest);
        }

        // Viewing results only counts after a pass, so looking at a failed run's report leaves
        // this step as next.
        if (facts.HasPassedRun && facts.ViewedResults)
        {
            done.Add(GettingStartedStep.ViewResults);
        }

        // Next is the first step in Steps order not yet done, not the step after the last one
        // done; null once all four are in the set.
        var next = Steps.Where(s => !done.Contains(s)).Cast<GettingStartedStep?>().FirstOrDefault();
        return new GettingStartedProgress(done, next);
    }

    /// <summary>The four steps, in the order the user goes through them.</summary>
    public static IReadOnlyList<GettingStartedStep> Steps { get; } =
        [GettingStartedStep.OpenTest, GettingStartedStep.RunTest, GettingStartedStep.PassTest, GettingStartedStep.ViewResults];
}

/// <summary>
/// The guide's words, kept out of the Razor markup.
/// </summary>
public static class GettingStartedCopy
{
    /// <summary>
    /// Shown in place of Title and Hint once Next is null, since both return an empty string for
    /// null.
    /// </summary>
    public const string DoneTitle = "Amazing! You're ready to test with BridaVan.";
    public const string DoneBody = "You ran a test, read its reports and know where everything is.";

    /// <summary>What to do now, in the imperative, as a single short line.</summary>
    public static string Title(GettingStartedStep? next, bool running) => next switch
    {
        GettingStartedStep.OpenTest => "Open the demo test",
        GettingStartedStep.RunTest => running ? "Your test is running" : "Run the test",
        GettingStartedStep.PassTest => "Get it to pass",
        GettingStartedStep.ViewResults => "Look at the results",
        _ => string.Empty
    };

    /// <summary>The concrete hint under the title.</summary>
    public static string Hint(GettingStartedStep? next, bool running) => next switch
    {
        GettingStartedStep.OpenTest => "A test is plain language: numbered steps the agent reads and carries out.",
        GettingStartedStep.RunTest => running
            ? "Watch the agent work through the steps on your device."
            : "Press Run at the top of the test. It runs on the first device in the list.",
        GettingStartedStep.PassTest => "Your last run didn't pass. The report shows which step failed and why.",
        GettingStartedStep.ViewResults => "Each step shows what the agent saw, did and checked.",
        _ => string.Empty
    };
}
