using BridaVan.Operations.Run.Engine.Reporting;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Turns a <see cref="ManagementReport"/> into PDF bytes.
/// </summary>
/// <remarks>
/// The run appendix is rendered twice: once on its own to learn how many pages each
/// run takes, then for real with every detail protocol's first page known — the document
/// outline points at those pages, and they cannot move later.
/// </remarks>
public static class ManagementReportPdf
{
    public static async Task<byte[]> RenderAsync(
        BridaVan.Operations.Run.Engine.Reporting.IPdfRenderer pdf,
        ManagementReport report,
        ManagementReportRequest request,
        IReadOnlyList<ManagementRunRecord> runs,
        CancellationToken cancellationToken = default)
    {
        var appendix = ReportHtmlRenderer.Appendix(report, request, runs);
        // With no appendix there are no page numbers to work out, so a single rendering pass is
        // enough.
        if (appendix.Count == 0)
            return await pdf.RenderAsync(ReportHtmlRenderer.Management(report, appendix, null), cancellationToken);

        var front = ReportHtmlRenderer.ManagementFront(report, appendix);
        // The front document comes first so that counts[0] is its page count and counts[i + 1]
        // belongs to appendix entry i.
        var documents = new List<string> { front };
        documents.AddRange(appendix.Select(entry => ReportHtmlRenderer.AppendixDocument(report, entry)));
        var counts = await pdf.CountPagesAsync(documents, cancellationToken);

        return await pdf.RenderAsync(
            ReportHtmlRenderer.Management(report, appendix, pages: StartPages(appendix, counts)),
            cancellationToken);
    }

    /// <summary>The page each run's documents start on; the front page(s) are pages 1..n.</summary>
    internal static Dictionary<string, int> StartPages(
        IReadOnlyList<ReportHtmlRenderer.AppendixEntry> appendix, IReadOnlyList<int> counts)
    {
        var pages = new Dictionary<string, int>(StringComparer.Ordinal);
        // counts must hold one more entry than appendix. With a 3-page front and runs of 2 and 4
        // pages, the runs start on pages 4 and 6.
        var next = counts[0] + 1;
        for (var i = 0; i < appendix.Count; i++)
        {
            // Ids are keyed ordinally; if an id repeats, the later entry's start page overwrites
            // the earlier one while still advancing the page counter.
            pages[appendix[i].Id] = next;
            next += counts[i + 1];
        }
        return pages;
    }
}
