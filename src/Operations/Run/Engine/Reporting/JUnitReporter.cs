namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Writes junit.xml into the run folder once the run record is written, for CI servers that read
/// JUnit results (`bridavan run --reporter junit`).
/// </summary>
[Reporter(
    JUnitReporter.Id,
    Name = "JUnit",
    Blurb = "junit.xml: the tests and their verdicts, for CI servers.")]
public sealed class JUnitReporter : IRunReporter
{
    /// <summary>The registry id.</summary>
    public const string Id = "junit";

    /// <inheritdoc />
    public void OnRecordWritten(ReportContext context)
    {
        // A folder that holds no run has no table to write.
        if (RunSummaryDocument.Read(context.RunFolder) is { } document)
            File.WriteAllText(Path.Combine(context.RunFolder, "junit.xml"), ReportJUnit.RunSummary(document, context.RunFolder));
    }
}
