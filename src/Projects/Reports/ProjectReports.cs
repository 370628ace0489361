namespace BridaVan.Projects.Reports;

/// <summary>One report job's state.</summary>
public enum ReportJobState
{
    /// <summary>Still running.</summary>
    Running,

    /// <summary>Done, the report's JSON and its files ready.</summary>
    Done,

    /// <summary>Failed.</summary>
    Failed,
}

/// <summary>A report job's answer: its state, and on success the JSON and its file paths.</summary>
/// <param name="Id">The job's identity.</param>
/// <param name="State">The job's state.</param>
/// <param name="Json">The report as JSON.</param>
/// <param name="PdfPath">The PDF rendering.</param>
/// <param name="HtmlPath">The HTML rendering.</param>
/// <param name="JsonPath">The JSON document.</param>
/// <param name="Error">Why the job failed.</param>
/// <param name="XmlPath">The XML rendering.</param>
public sealed record ReportJob(
    string Id,
    ReportJobState State,
    string? Json = null,
    string? PdfPath = null,
    string? HtmlPath = null,
    string? JsonPath = null,
    string? Error = null,
    string? XmlPath = null);
