using BridaVan.Documents;
using BridaVan.Messages;
using BridaVan.Shared;
using System.Text.Json.Nodes;

namespace BridaVan.Tools;

/// <summary>
/// Built-in tool that loads a PDF document from the local filesystem and returns it to the model. The model receives
/// both the extracted text and an image of every page, so everything shown in the PDF — text, tables, charts and
/// layout — is available in context.
/// </summary>
/// <remarks>
/// Tool paths are combined with the configured base directory. The document is read eagerly when the tool runs, and
/// the tool's result is marked as cacheable.
/// </remarks>
public sealed class LoadPdfTool : Tool
{
    /// <summary>
    /// Upper bound handed to ValidateSize: 32 × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    private const long MaxPdfBytes = 32 * ByteUnits.BytesPerMegabyte;

    private readonly string _baseDir;

    /// <summary>
    /// Creates a PDF-loading tool whose paths resolve against <paramref name="baseDir"/>.
    /// </summary>
    /// <param name="baseDir">The directory that relative PDF paths are resolved against.</param>
    public LoadPdfTool(string baseDir) : base("load_pdf_tool", BuildDescription(Path.GetFullPath(baseDir)), BuildSchema(Path.GetFullPath(baseDir)))
    {
        _baseDir = baseDir;
        IsCacheable = true;
    }

    /// <inheritdoc/>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing or null pdf_path becomes an empty string. That resolves to the base directory
        // itself, which passes the containment check and then fails as "not a file".
        var relative = input["pdf_path"]?.GetValue<string>() ?? "";
        var baseFull = Path.GetFullPath(_baseDir);
        // GetFullPath collapses ".." segments, so the check below sees the final location. A
        // rooted pdf_path replaces the base in Combine and is caught there too.
        var path = Path.GetFullPath(Path.Combine(baseFull, relative));
        if (!IsWithinBase(baseFull, path))
            throw new ArgumentException("PDF path must be inside the base directory: " + relative);

        // Existence is tested before file type, so a missing path and a directory raise different
        // exceptions.
        if (!Path.Exists(path))
            throw new FileNotFoundException("PDF not found: " + path);
        if (!File.Exists(path))
            throw new IOException("Path is not a file: " + path);

        var pdf = PdfSource.FromFile(path);
        pdf.ValidateSize(MaxPdfBytes);

        return await ToolResult.FromTextAndPdfAsync(
            "PDF was successfully loaded from " + path, pdf, cancellationToken)
            .ConfigureAwait(false);
    }

    private static bool IsWithinBase(string baseFull, string fullPath)
    {
        // For example, base /data and path /data/../etc/x.pdf give "../etc/x.pdf", which is
        // rejected, while "..x.pdf" inside the base is kept. A rooted result means the two paths
        // share no common root, such as different drives.
        var rel = Path.GetRelativePath(baseFull, fullPath);
        return rel != ".."
               && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(rel);
    }

    private static string BuildDescription(string absolute)
        => "Loads a PDF document from the filesystem and returns it for analysis. The base directory is set to '" + absolute +
           "' during tool initialization. All PDF paths are relative to this base directory. The document is passed to the model in full " +
           "(every page as both text and image), so use this tool to read reports, contracts, forms, or any PDF-based content, and to reason " +
           "about its text, tables, charts, and layout.";

    private static JsonObject BuildSchema(string absolute)
        => new()
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["pdf_path"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "The relative path of the PDF file to load. The path is relative to the base directory '" + absolute +
                                      "' specified during tool initialization. For example, if pdf_path is 'reports/q4.pdf', the PDF will be loaded from '" + absolute + "/reports/q4.pdf'."
                },
            },
            ["required"] = new JsonArray("pdf_path")
        };
}
