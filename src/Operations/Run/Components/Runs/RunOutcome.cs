namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The outcome of a run.
/// </summary>
public enum RunOutcome
{
    /// <summary>
    /// The order of these values is also their numeric value.
    /// </summary>
    Passed,
    Failures,
    Broken,
    Warnings,
    Unclear,
    Blocked,
    Skipped,
}

/// <summary>What a run covered — a whole <c>plan</c> run or a single <c>test</c> run.</summary>
public enum RunKind
{
    /// <summary>A whole-plan run. The default.</summary>
    Plan,

    /// <summary>A single <c>test</c> run.</summary>
    Test,
}
