using System.IO.Compression;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

internal sealed class ExcelFiles
{
    /// <summary>
    /// Extension check only; the content is checked when the file is opened.
    /// </summary>
    private static readonly string[] WorkbookExtensions = [".xlsx", ".xlsm", ".xltx", ".xltm"];

    // Parts of a workbook that this tool does not keep: saving the workbook without them deletes them.
    private static readonly (string Prefix, string Kind)[] UnkeptParts =
    [
        ("xl/charts/", "charts"),
        ("xl/chartsheets/", "chart sheets"),
        ("xl/vbaProject.bin", "macros"),
        ("xl/slicers/", "slicers"),
        ("xl/timelines/", "timelines"),
    ];

    private readonly Action<XLWorkbook, Stream> _write;

    /// <summary>
    /// write replaces the actual serialization, for example in tests; by default ClosedXML saves
    /// into the stream.
    /// </summary>
    public ExcelFiles(IFileAccess access, Action<XLWorkbook, Stream>? write = null)
    {
        _write = write ?? ((workbook, stream) => workbook.SaveAs(stream));
        Access = access;
    }

    public IFileAccess Access { get; }

    public string ResolveWorkbook(string raw)
    {
        var path = Access.Resolve(raw);
        if (!WorkbookExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            throw new ExcelToolException(
                "'" + Path.GetFileName(path) + "' is not a workbook. Supported: " + string.Join(", ", WorkbookExtensions));
        }

        return path;
    }

    public async Task<(XLWorkbook Workbook, IReadOnlyList<string> Unkept)> OpenAsync(
        string path, CancellationToken cancellationToken)
    {
        var bytes = await Access.ReadAsync(path, cancellationToken).ConfigureAwait(false);
        try
        {
            // Bytes are read once and parsed twice: by ClosedXML and as a raw zip to find parts it
            // would drop.
            return (new XLWorkbook(new MemoryStream(bytes)), Unkept(bytes));
        }
        catch (Exception ex) when (ex is OpenXmlPackageException or InvalidDataException or FileFormatException)
        {
            throw new ExcelToolException("'" + Path.GetFileName(path) + "' is not a readable Excel workbook: " + ex.Message);
        }
    }

    private static IReadOnlyList<string> Unkept(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        return
        [
            .. UnkeptParts
                .Where(p => zip.Entries.Any(e => e.FullName.StartsWith(p.Prefix, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.Kind),
        ];
    }

    public Task SaveAsync(XLWorkbook workbook, string path, CancellationToken cancellationToken)
        => Access.WriteAsync(path, (stream, _) =>
        {
            _write(workbook, stream);
            return Task.CompletedTask;
        }, cancellationToken);
}
