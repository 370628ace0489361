using System.Reflection;
using System.Text;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Renders <c>report.html</c> from the embedded <c>report-template.html</c> by substituting the structured model
/// as JSON and the embedded woff2 subsets as base64 <c>@font-face</c> rules,
/// so the file opens fully styled with no network and no sibling files.
/// </summary>
public static class RunReportHtmlWriter
{
    private const string FontPlaceholder = "/*{{FONT_FACES}}*/";
    private const string ModelPlaceholder = "{{REPORT_JSON}}";

    private static readonly Assembly Asm = typeof(RunReportHtmlWriter).Assembly;

    // Font faces @font-face'd in the generated document (located by resource-name suffix, so namespace moves are safe).
    private static readonly (string Resource, string Family, int Weight)[] Faces =
    [
        ("inter-400.woff2", "Inter", 400),
        ("inter-500.woff2", "Inter", 500),
        ("inter-600.woff2", "Inter", 600),
        ("jbm-400.woff2", "JetBrains Mono", 400),
        ("jbm-500.woff2", "JetBrains Mono", 500),
        ("jbm-600.woff2", "JetBrains Mono", 600),
        ("ss4-600.woff2", "Source Serif 4", 600),
    ];

    public static string Render(RunReportModel model)
    {
        // Fonts are substituted before the model JSON, so placeholder-like text inside report data
        // is never treated as a font slot.
        var doc = ReadText("report-template.html")
            .Replace(FontPlaceholder, BuildFontFaces())
            .Replace(ModelPlaceholder, model.ToJson());
        // Everything up to the first closing style tag goes into <head>; the rest goes into <body>.
        const string StyleClose = "</style>";
        var headStyleEnd = doc.IndexOf(StyleClose, StringComparison.Ordinal);
        // Slicing at the first closing style tag moves the template's leading style block,
        // including the injected font faces, into the head; with no style tag the whole template
        // lands in the body and the head gets only the meta tags.
        var headStyle = headStyleEnd < 0 ? "" : doc[..(headStyleEnd + StyleClose.Length)];
        var rest = headStyleEnd < 0 ? doc : doc[(headStyleEnd + StyleClose.Length)..];
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
            + headStyle + "</head><body>" + rest + "</body></html>";
    }

    public static string BuildFontFaces()
    {
        var sb = new StringBuilder();
        foreach (var (resource, family, weight) in Faces)
        {
            // Each face is re-read and re-encoded on every call, so the output grows by about four
            // thirds of the woff2 size per face.
            var b64 = Convert.ToBase64String(ReadBytes(resource));
            sb.Append("@font-face{font-family:'").Append(family).Append("';font-style:normal;font-weight:").Append(weight)
              .Append(";font-display:swap;src:url(data:font/woff2;base64,").Append(b64).Append(") format('woff2')}\n");
        }
        return sb.ToString();
    }

    private static byte[] ReadBytes(string file)
    {
        // Matching on a dot plus the file name lets the resource namespace change without edits
        // here; if several resources share the suffix, the first listed wins, and a missing one
        // throws rather than producing an unstyled report.
        var res = Asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + file, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"Embedded report asset '{file}' not found.");
        using var s = Asm.GetManifestResourceStream(res)!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static string ReadText(string file) => Encoding.UTF8.GetString(ReadBytes(file));
}
