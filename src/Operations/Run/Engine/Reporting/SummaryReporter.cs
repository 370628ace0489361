namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Prints the table of the tests and their verdicts when the walk ends.
/// </summary>
[Reporter(
    SummaryReporter.Id,
    Kind = ReporterKind.Default,
    Name = "Summary",
    Blurb = "The table of the tests and their verdicts, as Markdown.")]
public sealed class SummaryReporter : IRunReporter
{
    /// <summary>The registry id.</summary>
    public const string Id = "summary";

    /// <inheritdoc />
    public void OnWalkEnded(ReportContext context, RunResult result) => result.Collector.Write();
}
