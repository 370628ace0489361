namespace BridaVan.Operations.Run.Services.Reporting;

/// <summary>Where an exported report went.</summary>
/// <param name="Path">The file it was saved to, or <c>null</c> when it was not saved to a file of the person's choosing.</param>
/// <param name="Cancelled">Whether the person closed the save dialog without choosing a file.</param>
public sealed record ReportExportResult(string? Path, bool Cancelled = false);
