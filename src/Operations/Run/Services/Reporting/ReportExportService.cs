using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Projects.Reports;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Reporting;

/// <summary>
/// Renders reports as PDF, JSON or JUnit XML and saves them where the person chooses — or, without a save dialog on
/// this system, into their Downloads folder — and opens them with the system's viewer.
/// </summary>
public sealed class ReportExportService(IPdfRenderer pdf, ISaveFilePicker picker, IShellLauncher? shell = null)
{
    /// <summary>Whether a saved report can be opened here.</summary>
    public bool CanOpen => shell is not null;

    /// <summary>Renders a run's or a test's report in <paramref name="format"/> and saves it.</summary>
    public async Task<ReportExportResult> ExportAsync(string baseName, ReportExportFormat format, Func<string> html,
        Func<string> json, Func<string>? junit)
    {
        var bytes = await new RunReportExport(baseName, html, json, junit).RenderAsync(pdf, format).ConfigureAwait(false);
        return await SaveAsync(baseName, format, bytes).ConfigureAwait(false);
    }

    /// <summary>The management report as a PDF, its appendix paged.</summary>
    public Task<byte[]> RenderManagementPdfAsync(ManagementReport report, ManagementReportRequest request,
        IReadOnlyList<ManagementRunRecord> runs) =>
        ManagementReportPdf.RenderAsync(pdf, report, request, runs);

    /// <summary>Saves a rendered report under a file name made of <paramref name="baseName"/>.</summary>
    public async Task<ReportExportResult> SaveAsync(string baseName, ReportExportFormat format, byte[] bytes)
    {
        var name = RunReportExport.FileName(baseName, format);
        string path;
        if (picker.SupportsDialog)
        {
            if (await picker.PickSaveFileAsync(name, FilterOf(format)).ConfigureAwait(false) is not { } chosen)
                return new ReportExportResult(null, Cancelled: true);
            path = chosen;
        }
        else
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            path = Path.Combine(downloads, name);
        }

        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return new ReportExportResult(path);
    }

    /// <summary>Opens a rendered report with the system's viewer, from a copy in the temporary folder.</summary>
    public async Task OpenAsync(string baseName, ReportExportFormat format, byte[] bytes)
    {
        if (shell is null) throw new InvalidOperationException("Reports cannot be opened on this system.");
        var folder = Path.Combine(Path.GetTempPath(), "bridavan-reports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, RunReportExport.FileName(baseName, format));
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        shell.OpenWithDefaultApp(path);
    }

    private static string FilterOf(ReportExportFormat format) => format switch
    {
        ReportExportFormat.Pdf => "PDF document",
        ReportExportFormat.JUnit => "JUnit XML",
        _ => "JSON",
    };
}
