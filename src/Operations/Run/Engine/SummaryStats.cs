namespace BridaVan.Operations.Run.Engine;

/// <summary>
///     Aggregate execution counters for a single test-suite run.
/// </summary>
public readonly record struct SummaryStats(int Passed, int Failed, int Broken, int Warnings, int Total)
{
    /// <summary>
    ///     True when at least one case ran, no case failed and no case was broken.
    /// </summary>
    public bool AllGreen => Failed == 0 && Broken == 0 && Total > 0;
}
