namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The outcome of a run as a whole, or of a single test within it.
/// </summary>
public enum TestOutcome
{
    /// <summary>Declared but not run yet.</summary>
    Pending,

    /// <summary>Currently executing.</summary>
    Running,

    /// <summary>Completed successfully.</summary>
    Passed,

    /// <summary>Passed, but with reservations worth a look.</summary>
    Warning,

    /// <summary>An assertion was not satisfied.</summary>
    Failed,

    /// <summary>Infrastructure, setup or configuration failure. A broken test is not a product defect.</summary>
    Broken,

    /// <summary>Waiting on a dependency, or on a human decision.</summary>
    Blocked,

    /// <summary>Excluded by tags or selection.</summary>
    Skipped,

    /// <summary>Cooperatively halted (cancel / stop).</summary>
    Stopped,

    /// <summary>Execution ended ambiguously; needs human review.</summary>
    Unclear,

    /// <summary>The report's "error" reading: a test that broke before a verdict (the wire word of Broken).</summary>
    Error = Broken,
}
