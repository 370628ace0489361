namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Lets service code pass a whole Run instead of its four resolution inputs.
/// </summary>
internal static class PlannedTestsResolver {
    /// <summary>
    /// Resolves a run's planned tests: the resolved target's test files, narrowed
    /// to the run's plan.
    /// </summary>
    public static IReadOnlyList<string> Resolve(Run run) =>
        BridaVan.Operations.Run.Engine.PlannedTests.Resolve(
            run.ProjectRoot, run.Target, run.Plan, run.SelectedTestFiles);
}
