namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// What a test ran up, in dollars: the execution, the report, and the total of the two.
/// Each part is nullable - null means it was not measured - because "unmeasured" and
/// "measured as zero" are different facts.
/// </summary>
public sealed record TestCost(decimal? Execution, decimal? Report)
{
    /// <summary>Execution and report together. Null when neither is known.</summary>
    public decimal? Total => Execution is { } execution && Report is { } report
        ? execution + report
        : Execution ?? Report;

    /// <summary>
    /// The dollars of this cost one way - <c>$6.91 ($7.10 with reporting)</c>.
    /// Null when neither part was measured - there is nothing to show.
    /// </summary>
    public string? Describe() => (Execution, Report) switch
    {
        ({ } execution, { } report) =>
            $"{CostFormat.Usd(execution)} ({CostFormat.Usd(execution + report)} with reporting)",
        ({ } execution, null) => CostFormat.Usd(execution),
        (null, { } report) => $"{CostFormat.Usd(report)} for the report",
        _ => null,
    };
}
