namespace BridaVan.Projects.Reports;

/// <summary>
/// Running until the report job ends in Done or Failed.
/// </summary>
public enum ReportJobState
{
    Running,
    Done,
    Failed,
}
