namespace BridaVan.Operations.Run.Engine.Runs;

using BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Cost stays null when unknown, so formatting is left to CostFormat.Usd rather than treating
/// missing cost as zero dollars.
/// </summary>
public sealed record RunReportGuidance(string Model, int Checks, long Tokens, decimal? Cost)
{
    public string CostText => CostFormat.Usd(Cost);
}
