namespace BridaVan.Operations.Run.Services.Reporting;

/// <summary>
/// Formats a report can be exported to.
/// </summary>
public enum ReportExportFormat
{
    Pdf,
    Json,
    JUnit,
}
