using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Projects.Reports;
using BridaVan.Shared;
using BlazorBlueprint.Components;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Toasting and opening on top of <see cref="ReportExportService"/>. Announces only an actual save, never a cancelled
/// dialog.
/// </summary>
public sealed class ReportExportRunner(
    ReportExportService exporter,
    ToastService toast,
    Action<string> open,
    Action changed)
{
    public bool Exporting { get; private set; }

    public Task ExportSummaryAsync(RunSummary run, ReportExportFormat format)
        => RunAsync(() => SummaryAsync(run, format));

    public Task ExportTestAsync(RunSummary run, TestSummary test, ReportExportFormat format)
        => RunAsync(() => ExecutionReportAsync(run, test, format));

    private async Task RunAsync(Func<Task<ReportExportResult>> export)
    {
        // The flag is set before the export starts so the UI can show progress; the finally block
        // always clears it and signals a change, even after an error.
        Exporting = true;

        try
        {
            Announce(await export());
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A tolerated failure shows as an error toast with the exception message instead of
            // propagating to the caller.
            toast.Error(ex.Message, "Couldn't export the report");
        }
        finally
        {
            Exporting = false;

            changed();
        }
    }

    private Task<ReportExportResult> SummaryAsync(RunSummary run, ReportExportFormat format) =>
        ExportAsync(RunReportExport.Summary(run.FullPath), format);

    private Task<ReportExportResult> ExecutionReportAsync(RunSummary run, TestSummary test, ReportExportFormat format) =>
        ExportAsync(RunReportExport.ExecutionReport(run.FullPath, test.Name), format);

    /// <summary>
    /// A null report means the run folder or the test's report could not be found; this throws, and
    /// the message ends up in the error toast.
    /// </summary>
    private Task<ReportExportResult> ExportAsync(RunReportExport? report, ReportExportFormat format) => report is null
        ? throw new InvalidOperationException("The run folder or the test's report is gone.")
        : exporter.ExportAsync(report.BaseName, format, report.Html, report.Json, report.JUnit);

    private void Announce(ReportExportResult result)
    {
        // A cancelled save dialog produces no toast and opens nothing.
        if (result.Cancelled)
        {
            return;
        }

        // No path means the export went out as a download rather than to a chosen file, so there
        // is nothing to open.
        if (result.Path is not { } path)
        {
            toast.Success("The download has started.", "Report exported");

            return;
        }

        toast.Success($"Saved to {path}", "Report exported");

        // The saved file is opened right after the save.
        open(path);
    }
}
