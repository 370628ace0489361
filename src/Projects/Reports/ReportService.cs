using System.Collections.Concurrent;
using System.Globalization;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Persistence;
using BridaVan.Projects.Runs;
using BridaVan.Shared;
using BridaVan.Shared.IO;
using BridaVan.TestCenter.Domain;
using Path = System.IO.Path;
using File = System.IO.File;

namespace BridaVan.Projects.Reports;

/// <summary>
/// Report exports run in the background and return a job id, since a management report over many runs might take seconds.
/// Results are kept as a ReportJob under that id.
/// </summary>
public sealed class ReportService
{
    private readonly IPdfRenderer _pdf;
    private readonly TimeProvider? _time;
    private readonly ConcurrentDictionary<string, ReportJob> _jobs = new(StringComparer.Ordinal);

    private const string FileStem = "management-report_";
    private const string TimestampFormat = "yyyy-MM-dd_HH-mm";

    public ReportService(IPdfRenderer pdf, TimeProvider? time = null)
    {
        _pdf = pdf;
        _time = time;
    }

    /// <summary>Starts an export in the background and returns its job id.</summary>
    public string Start(ProjectRoot root, ManagementReportRequest request)
    {
        var id = Guid.NewGuid().ToString("N");
        // The job is stored as Running before the task starts, so a Get right after Start never
        // misses the id.
        _jobs[id] = new ReportJob(id, ReportJobState.Running, null, null, null, null, null);
        // Fire-and-forget: the task is not awaited, and its outcome reaches callers only through
        // the job stored under this id.
        _ = Task.Run(() => RunAsync(id, root, request));
        return id;
    }

    /// A run-report export: a whole run's summary, or one test's report. It shares the jobs and
    /// result types of the management report, so one Get answers for all.
    public string StartRunExport(
        ProjectRoot root, string runFolder, string? test, ReportExportFormat format)
    {
        var run = ProjectRuns.Get(root, runFolder).Stats;
        // A null or empty test name exports the whole run's summary; any other name exports that
        // test's report.
        var report = test is null or { Length: 0 }
            ? RunReportExport.Summary(run.FullPath)
                ?? throw ProjectOperationException.Refused(ProjectRefusal.NotFound, $"The project has no run '{runFolder}'.")
            : RunReportExport.ExecutionReport(run.FullPath, Path.GetFileName(test))
                ?? throw ProjectOperationException.Refused(ProjectRefusal.NotFound,
                    $"The run '{run.Folder}' has no report of the test '{test}'. Read the run to see its tests.");

        var id = Guid.NewGuid().ToString("N");
        _jobs[id] = new ReportJob(id, ReportJobState.Running, null, null, null, null, null);
        _ = Task.Run(() => ExportAsync(id, root, report, format));
        return id;
    }

    public ReportJob? Get(string id) => _jobs.GetValueOrDefault(id);

    private async Task ExportAsync(
        string id, ProjectRoot root, RunReportExport report, ReportExportFormat format)
    {
        try
        {
            var bytes = await report.RenderAsync(_pdf, format).ConfigureAwait(false);
            var dir = root.Under("reports");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, report.FileName(format));
            await AtomicFile.WriteAsync(path, (temp, token) => File.WriteAllBytesAsync(temp, bytes, token))
                .ConfigureAwait(false);
            // The written path lands in a different slot per format, so the JUnit file is the
            // eighth argument and JSON the sixth.
            _jobs[id] = format switch
            {
                ReportExportFormat.Pdf => new ReportJob(id, ReportJobState.Done, null, path, null, null, null),
                ReportExportFormat.JUnit => new ReportJob(id, ReportJobState.Done, null, null, null, null, null, path),
                _ => new ReportJob(id, ReportJobState.Done, null, null, null, path, null),
            };
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _jobs[id] = new ReportJob(id, ReportJobState.Failed, null, null, null, null, ex.Message);
        }
    }

    private async Task RunAsync(string id, ProjectRoot root, ManagementReportRequest request)
    {
        try
        {
            var runs = ManagementReportBuilder.LoadRuns(root.Path);
            var report = ManagementReportBuilder.Build(Path.GetFileName(root.Path), runs, request);
            var json = report.ToJson();
            var html = ReportHtmlRenderer.Management(report, request, runs);
            var pdf = await ManagementReportPdf.RenderAsync(_pdf, report, request, runs)
                .ConfigureAwait(false);

            var dir = root.Under("reports");
            Directory.CreateDirectory(dir);
            // The stamp has minute precision, so two exports in the same minute write the same
            // three paths and the later replaces the earlier.
            var stamp = (_time ?? TimeProvider.System).GetLocalNow()
                .ToString(TimestampFormat, CultureInfo.InvariantCulture);
            var basePath = Path.Combine(dir, FileStem + stamp);
            var pdfPath = basePath + ".pdf";
            var htmlPath = basePath + ".html";
            var jsonPath = basePath + ".json";

            // Atomic per file: a crash mid-export leaves the previous file (or no file)
            // and never a torn PDF / truncated JSON.
            await AtomicFile.WriteAsync(pdfPath, (temp, token) => File.WriteAllBytesAsync(temp, pdf, token))
                .ConfigureAwait(false);
            // The three files are written one by one, so a failure after the PDF leaves a new PDF
            // beside older HTML and JSON under the same stem.
            await AtomicFile.WriteAllTextAsync(htmlPath, html).ConfigureAwait(false);
            await AtomicFile.WriteAllTextAsync(jsonPath, json).ConfigureAwait(false);

            // Only the management report keeps its JSON text in the job; run exports keep just the
            // path.
            _jobs[id] = new ReportJob(id, ReportJobState.Done, json, pdfPath, htmlPath, jsonPath, null);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _jobs[id] = new ReportJob(id, ReportJobState.Failed, null, null, null, null, ex.Message);
        }
    }
}

/// <summary>
/// Everything one export needs: the base file name, the HTML page the PDF is rendered from,
/// the JSON document, and the JUnit XML where the report has one.
/// </summary>
public sealed record RunReportExport(
    string BaseName,
    Func<string> Html,
    Func<string> Json,
    // null where the report has no JUnit XML.
    Func<string>? JUnit = null)
{
    /// A run's test summary — the whole-run export.
    public static RunReportExport? Summary(string runDir)
    {
        var doc = RunSummaryDocument.Read(runDir);
        return doc is null ? null : new RunReportExport(
            Path.GetFileName(runDir) + "_summary",
            () => ReportHtmlRenderer.RunSummary(doc),
            () => ReportJson.Serialize(doc),
            () => ReportJUnit.RunSummary(doc, runDir));
    }

    /// A test's step-by-step execution report — one test's export.
    public static RunReportExport? ExecutionReport(string runDir, string test)
    {
        var doc = ExecutionReportDocument.Read(runDir, test);
        // A test that already ran leaves a report; one still running left none yet.
        if (doc.Status == null && doc.Markdown == null) return null;
        return new RunReportExport(
            Path.GetFileName(runDir) + "_" + test + "_report",
            () => ReportHtmlRenderer.ExecutionReport(doc, runDir),
            () => ReportJson.Serialize(doc),
            () => ReportJUnit.ExecutionReport(doc, runDir));
    }

    public async Task<byte[]> RenderAsync(
        IPdfRenderer pdf,
        ReportExportFormat format,
        CancellationToken cancellationToken = default) => format switch
    {
        ReportExportFormat.Pdf => await pdf.RenderAsync(Html(), cancellationToken).ConfigureAwait(false),
        ReportExportFormat.JUnit => System.Text.Encoding.UTF8.GetBytes(
            (JUnit ?? throw new InvalidOperationException(
                "This report has no JUnit XML.")).Invoke()),
        _ => System.Text.Encoding.UTF8.GetBytes(Json()),
    };

    public string FileName(ReportExportFormat format) => FileName(BaseName, format);

    public static string FileName(string baseName, ReportExportFormat format) =>
        SafeFileName(baseName) + format switch
        {
            ReportExportFormat.Pdf => ".pdf",
            ReportExportFormat.JUnit => ".xml",
            _ => ".json",
        };

    /// Names taken from runs and tests may hold path characters (a "/", a ":"); each becomes '_',
    /// and a name left empty falls back to "report".
    public static string SafeFileName(string name)
    {
        // The explicit list adds the characters Windows refuses even where the running platform's
        // list is shorter, so a name stays valid across systems.
        var invalid = Path.GetInvalidFileNameChars().Concat(":*?\"<>|/\\").ToHashSet();
        // For example "run:3/login" becomes "run_3_login"; the trim removes edge whitespace only
        // after the replacement.
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length > 0 ? safe : "report";
    }
}
