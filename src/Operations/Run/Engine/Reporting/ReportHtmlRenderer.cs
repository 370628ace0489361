using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using Markdig;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Renders the reports as self-contained HTML pages — styling, figures and images inline, no file
/// part but the page itself.
/// </summary>
public static partial class ReportHtmlRenderer
{
    private const string Close = "</div>";
    private const string ManagementKind = "Management Report";
    private const string ExecutionKind = "Execution report";
    private const string SummaryKind = "Run summary";

    // Stands in for a page number until the PDF writer can stamp the real one.
    private const int PlaceholderPage = 9999;
    private const string Dash = "—";
    private const string TableEnd = "</tbody></table>";
    private const string BlockOpen = "<div class=\"block\">";

    /// <summary>
    /// One numbered section of the Management Report; the value is the number printed before its
    /// title.
    /// </summary>
    private enum ManagementSection
    {
        Overview = 1,
        Results,
        Tests,
        Runs,
        Executions,
    }

    /// <summary>
    /// An execution report appended to the Management Report, with everything referring to it:
    /// the number and where it sits in the bundle.
    /// </summary>
    internal sealed record AppendixEntry(
        string Number, string Id, string Title, string Html, string RunFolder, string Test);

    /// <summary>
    /// A setup or teardown that did not pass, with the number it is cited by and the run it failed
    /// in. The number is assigned once, in document order, so the lists under the table — and the
    /// markers in the run rows — all cite the same place.
    /// </summary>
    private sealed record PhaseFailureRef(
        string Ref, ManagementRunRow Run, ManagementPhaseFailure Failure)
    {
        /// <summary>
        /// Lower-casing gives anchors like "phase-failure-f2", which the notes' links and the
        /// details' ids both use.
        /// </summary>
        public string Target => "phase-failure-" + Ref.ToLowerInvariant();

        public string Noun => Failure.Kind == "setup" ? "Setup" : "Teardown";
    }

    /// <summary>
    /// Invariant formatting keeps numbers and dates the same whatever culture the process runs
    /// under.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // Built once: the advanced extensions (tables among them), with raw HTML disabled so that
    // markup in a report is shown as text.
    internal static readonly MarkdownPipeline Markdown =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    // The brand mark's outline, one SVG path in a 141 × 141 box.
    private const string MarkPath =
        "M140.862 70.482C140.862 109.231 109.45 140.643 70.702 140.643C31.953 140.643 " +
        "0.541 109.231 0.541 70.482C0.541 31.733 31.953 0.321 70.702 0.321C109.45 0.321 " +
        "140.862 31.733 140.862 70.482ZM80.975 26.991C77.985 24.001 73.93 22.321 69.701 " +
        "22.321C65.473 22.321 61.418 24.001 58.428 26.991C55.438 29.981 53.758 34.037 " +
        "53.758 38.265V54.209H37.814C33.586 54.209 29.53 55.889 26.54 58.879C23.55 61.869 " +
        "21.871 65.924 21.871 70.153C21.871 74.381 23.55 78.436 26.54 81.426C29.53 84.416 " +
        "33.586 86.096 37.814 86.096C42.043 86.096 46.098 84.416 49.088 81.426C52.078 78.436 " +
        "53.758 74.381 53.758 70.153V54.209H85.645V86.096H69.701C66.548 86.096 63.465 87.032 " +
        "60.843 88.783C58.222 90.535 56.178 93.025 54.972 95.939C53.765 98.852 53.449 102.057 " +
        "54.065 105.15C54.68 108.243 56.198 111.083 58.428 113.313C60.657 115.543 63.498 " +
        "117.061 66.591 117.676C69.684 118.292 72.889 117.976 75.802 116.769C78.716 115.563 " +
        "81.206 113.519 82.958 110.897C84.709 108.276 85.645 105.193 85.645 102.04V86.096C" +
        "103.256 86.096 117.533 71.82 117.533 54.209H85.645V38.265C85.645 34.036 83.965 " +
        "29.981 80.975 26.991Z";

    private const string Navy = "#25244d";
    private const string White = "#ffffff";

    private const string Css = """
        :root{--navy:#25244d;--navy-2:#2e2f60;--deep:#1b1a31;--ink:#1f2030;--body:#33344a;--muted:#6b6c80;
        --line:#e1e1ea;--zebra:#f7f7fa;--label:#f3f3f8;--green:#15803d;--green-bright:#4ade80;
        --red:#dc2626;--red-bg:#fdecec;--amber:#b45309;--amber-bg:#fdf3e4;--green-bg:#eaf6ee;--grey-bg:#efeff4;
        --primary:#15803d;--destructive:#dc2626;--faint:#a3a4b5;--raised:#ececf2;--border-subtle:#ececf2;
        --foreground:#25244d;--font-sans:Inter,ui-sans-serif,system-ui,sans-serif;--font-mono:"JetBrains Mono",ui-monospace,monospace}
        *{box-sizing:border-box}
        html,body{margin:0;background:#fff;color:var(--body);font:400 9.5pt/1.55 var(--font-sans);-webkit-print-color-adjust:exact;print-color-adjust:exact}
        a{color:inherit;text-decoration:none}
        p{margin:0 0 8px;text-align:justify}
        .eyebrow{font:500 7pt var(--font-mono);letter-spacing:.28em;text-transform:uppercase;color:var(--green);margin:0 0 8px}
        h2.section{font:600 16pt/1.2 var(--font-sans);letter-spacing:-.015em;color:var(--navy);margin:0 0 14px;padding-bottom:7px;border-bottom:2px solid var(--navy);break-after:avoid}
        h2.section .no{display:inline-block;min-width:1.6em}
        h3{font:600 11.5pt/1.3 var(--font-sans);color:var(--navy);margin:20px 0 8px;break-after:avoid}
        .block{margin:0 0 22px}
        table{border-collapse:collapse;width:100%;margin:0 0 14px;font-size:8.8pt}
        th,td{border:1px solid var(--line);padding:7px 10px;text-align:left;vertical-align:top}
        thead th{background:var(--navy);color:#fff;font:600 6.8pt var(--font-sans);letter-spacing:.14em;text-transform:uppercase;border-color:var(--navy)}
        tbody tr:nth-child(even) td{background:var(--zebra)}
        td.key,th.key{font-weight:600;color:var(--navy)}
        th.num,td.num{text-align:right}
        td.num{font-variant-numeric:tabular-nums}
        tr{break-inside:avoid}
        table.kv td{background:#fff}
        table.kv td.label{background:var(--label);font-weight:600;color:var(--navy);width:19%}
        .cards{display:grid;gap:10px;margin:0 0 22px}
        .cards.five{grid-template-columns:repeat(5,1fr)}
        .card{border:1px solid var(--line);border-radius:6px;padding:12px 10px;text-align:center;break-inside:avoid}
        .card .eyebrow{margin-bottom:6px}
        .card .value{font:600 19pt/1.1 var(--font-sans);color:var(--navy);letter-spacing:-.02em}
        .figure{border:1px solid var(--line);border-radius:6px;padding:14px 16px 10px;margin:0 0 14px;break-inside:avoid}
        .figure-note{font-size:8pt;color:var(--muted);margin:6px 0 0;text-align:left}
        .callout{background:var(--label);border-left:3px solid var(--navy);border-radius:0 6px 6px 0;padding:10px 14px;margin:0 0 14px;color:var(--body)}
        .callout .title{display:block;font-weight:600;color:var(--navy);margin-bottom:3px}
        .notes{margin:6px 0 0;padding:0;list-style:none;counter-reset:note}
        .notes li{counter-increment:note;display:flex;gap:8px;margin:0 0 4px;text-align:justify}
        .notes li::before{content:"(" counter(note) ")";font:600 8.5pt var(--font-mono);color:var(--navy);min-width:24px}
        .status{display:inline-block;font:600 7pt var(--font-mono);letter-spacing:.08em;padding:2px 7px;border-radius:3px}
        .s-PASSED{background:var(--green-bg);color:var(--green)}
        .s-WARNING,.s-WARN{background:var(--amber-bg);color:var(--amber)}
        .s-FAILED{background:#e6e6f1;color:var(--navy)}
        .s-UNCLEAR{background:#f2eee4;color:#7c6a46}
        .s-BROKEN{background:#ece7f6;color:#5d41a1}
        .s-BLOCKED{background:#e9ecef;color:#52606d}
        .s-SKIPPED,.s-DISCARDED,.s-DEPRECATED{background:var(--grey-bg);color:var(--muted)}
        .callout.warn{background:var(--amber-bg);border-left-color:var(--amber);margin-top:14px}
        .callout.warn .title{color:var(--amber)}
        tbody tr.phase-failed td{background:var(--amber-bg)}
        .phase-note{font-size:8pt;color:var(--amber);margin-top:2px}
        .phase-note .mono,.phase-failure .mono{font-family:var(--font-mono)}
        .pf-ref{font:600 8pt var(--font-mono);color:var(--amber);text-decoration:none}
        .phase-failures{margin:0 0 14px}
        .phase-failure{display:flex;gap:10px;background:var(--amber-bg);border-left:3px solid var(--amber);border-radius:0 6px 6px 0;padding:8px 12px;margin:0 0 6px;break-inside:avoid}
        .phase-failure>.pf-ref{min-width:22px;padding-top:1px}
        .phase-failure .pf-head{margin-bottom:2px}
        .excluded td{color:var(--faint)}
        .muted{color:var(--muted)}
        .logo{display:flex;align-items:center;gap:10px}
        .logo-mark{width:30px;height:30px}
        .logo-word{font:600 21pt var(--font-sans);letter-spacing:-.02em}
        .dark{background:linear-gradient(180deg,var(--navy-2) 0%,var(--deep) 100%);color:#fff;position:relative;overflow:hidden}
        .dark::before{content:"";position:absolute;left:0;top:0;bottom:0;width:2.2mm;background:#16a34a}
        .dark .eyebrow{color:var(--green-bright)}
        .watermark{position:absolute;right:-28mm;bottom:-34mm;width:150mm;height:150mm;opacity:.07}
        .cover,.closing{page:cover;height:296.5mm;padding:0 22mm}
        .cover{display:flex;flex-direction:column}
        .cover .top{margin-top:92mm}
        .cover h1{font:600 33pt/1.12 var(--font-sans);letter-spacing:-.025em;color:#fff;margin:12px 0 0}
        .cover h1 .accent{color:var(--green-bright)}
        .rule{display:flex;margin:26px 0 18px;height:2px}
        .rule .g{width:24%;background:#16a34a}.rule .r{flex:1;background:rgba(255,255,255,.18)}
        .facts{display:grid;grid-template-columns:repeat(4,1fr);gap:14px 18px;position:relative;z-index:1}
        .facts .k{display:block;font:500 6.3pt var(--font-mono);letter-spacing:.2em;text-transform:uppercase;color:#a6a8cc;margin-bottom:3px}
        .facts .v{display:block;font:600 10.5pt var(--font-sans);color:#fff}
        .cover .foot{margin-top:auto;margin-bottom:14mm;padding-top:10px;border-top:1px solid rgba(255,255,255,.14);font-size:7.2pt;line-height:1.6;color:#b7b8d6;position:relative;z-index:1}
        .closing{display:flex;flex-direction:column;align-items:center;text-align:center}
        .closing .end{margin-top:18mm;font:600 9pt var(--font-sans);letter-spacing:.02em;color:#fff}
        .closing .middle{margin-top:96mm;display:flex;flex-direction:column;align-items:center;position:relative;z-index:1}
        .closing .tag{font:600 12pt var(--font-sans);color:#fff;margin:16px 0 4px}
        .closing .sub{font-size:9pt;color:#c9cae3}
        .closing .short{width:18mm;height:2px;background:#16a34a;margin:16px 0}
        .closing .line{font:600 13pt var(--font-sans);color:#fff;margin-top:8px}.closing .line b{color:var(--green-bright);font-weight:600}
        .head{border-radius:6px;padding:18px 22px 18px 26px;margin:0 0 18px}
        .head .logo-mark{width:18px;height:18px}.head .logo-word{font-size:12pt}
        .head .eyebrow{margin:14px 0 4px}
        .head h1{font:600 21pt/1.15 var(--font-sans);letter-spacing:-.02em;color:#fff;margin:0 0 14px}
        .head .facts{grid-template-columns:repeat(3,1fr);gap:10px 16px}
        .head .facts .v{font-size:9.5pt}
        .section-page{break-before:page}
        table.executions td.no,table.executions td.no a{font:600 7.5pt var(--font-mono);color:var(--green)}
        table.executions td.pg{font:600 8.5pt var(--font-mono);color:var(--navy)}
        table.executions a{color:inherit}
        .report-body h2{font:600 13pt/1.25 var(--font-sans);color:var(--navy);margin:20px 0 10px;padding-bottom:5px;border-bottom:1.5px solid var(--navy);break-after:avoid}
        .report-body h3{margin-top:14px}
        .report-body ul,.report-body ol{margin:0 0 8px;padding-left:18px}
        .report-body li{margin:0 0 3px}
        .report-body li::marker{color:#16a34a}
        .report-body hr{border:0;border-top:1px solid var(--line);margin:16px 0}
        .report-body img{display:block;max-width:100%;max-height:115mm;margin:8px 0 12px;border:1px solid var(--line);border-radius:4px;break-inside:avoid}
        code,pre{font-family:var(--font-mono);font-size:8pt}
        pre{background:var(--label);border:1px solid var(--line);border-radius:4px;padding:9px 11px;white-space:pre-wrap;word-break:break-word}
        """;

    public static string ExecutionReport(ExecutionReportDocument doc, string runDir) =>
        Document($"Execution Report · {doc.Test}", ExecutionReportBody(doc, runDir));

    public static string RunSummary(RunSummaryDocument doc) =>
        Document($"Run Summary · {RunTitle(doc)}", RunSummaryBody(doc, null));

    /// <summary>
    /// The run's title for its cover and pages: the recorded plan name, else the single test or
    /// bundle it ran, else the run folder.
    /// </summary>
    private static string RunTitle(RunSummaryDocument doc)
    {
        // A recorded plan name always wins over the test and folder fallbacks.
        if (doc.Run.Plan is { } plan)
        {
            return plan;
        }

        // Lifecycle rows are left out, and at most two tests are taken, enough to tell whether
        // exactly one test ran; a single test gives its name, anything else falls back to the
        // folder.
        List<RunTestRow> tests = doc.Tests.Where(row => !TestTally.IsLifecycleName(row.Name)).Take(2).ToList();
        return tests.Count == 1 ? tests[0].Name : doc.Run.Folder;
    }

    /// <summary>
    /// The full report: its front pages, then one page per appended execution report, then the
    /// back page. Page numbers, when given, fill the page column of the executions table.
    /// </summary>
    public static string Management(
        ManagementReport report,
        ManagementReportRequest request,
        IReadOnlyList<ManagementRunRecord> runs,
        IReadOnlyDictionary<string, int>? pages = null) =>
        Management(report, Appendix(report, request, runs), pages);

    /// <summary>The whole report, rendered from an already prepared appendix.</summary>
    internal static string Management(
        ManagementReport report, IReadOnlyList<AppendixEntry> appendix, IReadOnlyDictionary<string, int>? pages)
    {
        // The front body is rendered once here with the real page numbers, or with none when pages
        // is null; the appendix follows it in the order the list holds.
        StringBuilder builder = new(ManagementFrontBody(report, appendix, pages));

        foreach (AppendixEntry entry in appendix)
        {
            // Each appended report opens on a new page, and the id wrapper is the anchor that the
            // executions table's number, name and page links point to.
            builder.Append("<div class=\"section-page\"><div id=\"").Append(entry.Id).Append("\">")
                .Append(entry.Html).Append(Close).Append(Close);
        }

        // The closing page comes after the appendix so the report ends on it; the front body alone
        // does not include it.
        builder.Append(Closing(report));
        return ManagementPage(report, builder.ToString());
    }

    /// <summary>
    /// The report's front pages only — cover and numbered sections, with placeholder page
    /// numbers — for the PDF writer to measure before it appends the execution reports.
    /// </summary>
    internal static string ManagementFront(ManagementReport report, IReadOnlyList<AppendixEntry> appendix) =>
        ManagementPage(report, ManagementFrontBody(
            report, appendix, appendix.ToDictionary(entry => entry.Id, _ => PlaceholderPage)));

    /// <summary>One appended execution report as a standalone HTML file, where it is kept.</summary>
    internal static string AppendixDocument(ManagementReport report, AppendixEntry entry) =>
        Document(entry.Title, entry.Html);

    /// <summary>
    /// Every execution report the included runs hold, in run order, each given the number by
    /// which the overview cites it and the anchor that number points at. Skipped when the report
    /// was asked without executions; a test without a written report gets no entry.
    /// </summary>
    internal static List<AppendixEntry> Appendix(ManagementReport report, ManagementReportRequest request, IReadOnlyList<ManagementRunRecord> runs)
    {
        if (!request.IncludeExecutionReports)
        {
            return [];
        }

        // Only runs the report counts contribute appendix entries; excluded runs are matched by
        // folder with an ordinal comparison.
        HashSet<string> counted = report.CountedRuns().Select(r => r.Folder).ToHashSet(StringComparer.Ordinal);
        List<AppendixEntry> entries = [];

        // Runs are appended in start order, so the numbers A1, A2, … follow time rather than the
        // order the runs were passed in.
        foreach (ManagementRunRecord run in runs.Where(r => counted.Contains(r.Folder)).OrderBy(r => r.StartedAt))
        {
            foreach (ExecutionReportDocument doc in run.Tests
                .Select(test => ExecutionReportDocument.Read(run.Path, test.Name))
                .Where(doc => doc.Markdown is not null))
            {
                // The number comes from the running count, so numbers stay consecutive even when
                // tests without a written report are skipped: three runs with reports for 2, 0 and
                // 1 tests give A1, A2, A3.
                string number = $"A{entries.Count + 1}";

                entries.Add(new(
                    number,
                    Anchor(number),
                    $"{doc.Test} · {run.Title} · {Local(run.StartedAt)}",
                    ExecutionReportBody(doc, run.Path, number),
                    run.Folder,
                    doc.Test));
            }
        }

        return entries;
    }

    /// <summary>The anchor one appendix entry is pointed at by and anchored as.</summary>
    private static string Anchor(string number) => "appendix-" + number.ToLowerInvariant();

    /// <summary>
    /// One test's execution report, as a fragment: the run's page header, the test's reason when
    /// it has one, and the report's own markdown. A null <paramref name="number"/> leaves the
    /// kind unnumbered — the standalone render — otherwise the number is shown with the kind.
    /// </summary>
    private static string ExecutionReportBody(ExecutionReportDocument doc, string runDir, string? number = null)
    {
        StringBuilder builder = new();

        // The number is null in the standalone render, so the eyebrow reads only the kind;
        // appended reports read "A3 · Execution report".
        builder.Append(HeaderBand(
            Numbered(number, ExecutionKind),
            doc.Test,
            ("Status", doc.Status is { } status ? StatusPill(status) : Dash),
            ("Duration", Text(Duration(doc.StartedAt, doc.EndedAt))),
            ("Cost of the test", Text(doc.Cost.Describe())),
            ("Run", Text(doc.Run.Folder)),
            ("Device", Text(doc.Run.Device)),
            ("Model", Text(doc.Run.Model))));

        // A reason that is empty is treated like a missing one, so no empty callout is shown.
        if (doc.Reason is { Length: > 0 } reason)
        {
            builder.Append("<div class=\"callout\"><span class=\"title\">Reason</span>")
                .Append(Encode(reason)).Append(Close);
        }

        // The markdown carries its own top-level title, which the header band already shows —
        // dropped so the rendered fragment does not read with two titles.
        builder.Append("<div class=\"report-body\">")
            .Append(doc.Markdown is { } body
                ? ReportBodyHtml(body, Path.Combine(runDir, doc.Test))
                : "<p class=\"muted\">No execution report was written for this test.</p>")
            .Append(Close);

        return builder.ToString();
    }

    /// <summary>
    /// The report's markdown, as HTML: the leading title and status line (already shown by the
    /// header band) dropped, referenced images inlined, and a status cell in the results table
    /// rendered as a pill like the meta table's.
    /// </summary>
    private static string ReportBodyHtml(string markdown, string folder)
    {
        // The title is removed first, then the status line, each at most once, so a later "# "
        // heading or status line in the body stays. The leading-title pattern is anchored at the
        // very start, so a report that opens with anything else keeps its heading.
        string body = Markdig.Markdown.ToHtml(
            StatusLine().Replace(LeadingTitle().Replace(markdown, "", 1), "", 1), Markdown);

        // Only cells whose single uppercase word is a known result status become pills; any other
        // uppercase cell, such as an abbreviation, keeps its rendered markup unchanged.
        return StatusCell().Replace(
            InlineImages(body, folder),
            match => TestResultStatus.All.Contains(match.Groups["s"].Value)
                ? "<td>" + StatusPill(match.Groups["s"].Value) + "</td>"
                : match.Value);
    }

    private static string RunSummaryBody(RunSummaryDocument doc, string? number)
    {
        StringBuilder builder = new();

        builder.Append(HeaderBand(
            Numbered(number, SummaryKind),
            RunTitle(doc),
            ("Started", Text(doc.Run.StartedAt is { } started ? Local(started) : null)),
            ("Device", Text(doc.Run.Device)),
            ("Cost of the run", Text(doc.Run.Cost is { } cost ? CostFormat.Usd(cost) : null)),
            ("Run", Text(doc.Run.Folder)),
            ("Model", Text(doc.Run.Model)),
            ("App version", Text(doc.Run.AppVersion))));

        builder.Append(Cards(doc.Counts));
        builder.Append("<table><thead><tr><th>Test</th><th>Status</th><th class=\"num\">Duration</th></tr></thead><tbody>");

        foreach (RunTestRow test in doc.Tests)
        {
            builder.Append("<tr><td class=\"key\">").Append(Encode(test.Name)).Append("</td><td>")
                .Append(StatusPill(test.Status)).Append("</td><td class=\"num\">").Append(Encode(test.Duration ?? Dash))
                .Append("</td></tr>");
        }

        builder.Append(TableEnd);
        return builder.ToString();
    }

    /// <summary>
    /// The dark band opening every document: the mark, the wordmark and the section's eyebrow
    /// over the title and the fact list.
    /// </summary>
    private static string HeaderBand(string eyebrow, string title, params (string Key, string Value)[] facts)
    {
        StringBuilder builder = new("<div class=\"head dark\">");

        builder.Append(Logo(White)).Append(Eyebrow(eyebrow)).Append("<h1>").Append(Encode(title)).Append("</h1>");
        builder.Append("<div class=\"facts\">");

        foreach ((string key, string value) in facts)
        {
            builder.Append("<div><span class=\"k\">").Append(key).Append("</span><span class=\"v\">")
                .Append(value).Append("</span></div>");
        }

        return builder.Append(Close).Append(Close).ToString();
    }

    /// <summary>The kind's own name, or the number in front of a numbered master's name.</summary>
    private static string Numbered(string? number, string kind) => number is null ? kind : $"{number} · {kind}";

    /// <summary>Wraps one report's front pages in the document shell and its title.</summary>
    private static string ManagementPage(ManagementReport report, string body) =>
        Document($"Management Report · {report.Project}", body);

    /// <summary>
    /// The front pages: cover and the numbered sections, the executions section listing each
    /// appended execution report with its page. The back page is not part of it.
    /// </summary>
    private static string ManagementFrontBody(
        ManagementReport r, IReadOnlyList<AppendixEntry> appendix, IReadOnlyDictionary<string, int>? pages)
    {
        StringBuilder builder = new(Cover(r, appendix.Count));

        builder.Append(Overview(r));

        builder.Append(BlockOpen).Append(Section(ManagementSection.Results, "Results"))
            .Append(Figure("Pass rate per test", ReportCharts.PassRatePerTest(r.Tests, 25), PassRateChartNote(r)))
            .Append(Figure("Tests per day", ReportCharts.ExecutionsPerDay(r.Days))).Append(Close);

        builder.Append(TestsTable(r)).Append(RunsTable(r));

        if (r.Executions.Count > 0)
        {
            AppendExecutions(builder, r, appendix, pages);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Section 1, Overview: the report's own facts, the remarks it carries (when it does), the
    /// head figures, and under them the callout for setups and teardowns that did not pass and
    /// the tests they left unrun.
    /// </summary>
    private static string Overview(ManagementReport r)
    {
        var builder = new StringBuilder(BlockOpen).Append(Section(ManagementSection.Overview, "Overview"));
        var table = builder.Append("<table class=\"kv\"><tbody>")
            .Append(KvRow("Test period", TestPeriod(r), "Software version", r.Details.SoftwareVersion))
            .Append(KvRow("Runs", r.CountedRuns().Count().ToString(Invariant), "Devices", Join(r.Devices)))
            .Append(KvRow("Plans", Join(r.Plans), "Excluded runs", r.Runs.Count(x => x.Excluded).ToString(Invariant)))
            .Append(DetailRows(r.Details));
        // The name filter row only appears when the report was filtered by run name; its right
        // half stays blank.
        table.Append(r.RunNameFilter is { } filter
            ? KvRow("Runs named", $"containing “{filter}”", "", null)
            : "").Append(TableEnd);

        if (Given(r.Details.Remarks) is { } remarks)
        {
            builder.Append("<div class=\"callout\"><span class=\"title\">Remarks</span>")
                .Append(Encode(remarks)).Append(Close);
        }

        return builder.Append(Cards(r.Totals)).Append(PhaseFailuresCallout(r)).Append(Close).ToString();
    }

    /// <summary>
    /// A callout under the head figures for setups and teardowns that did not pass: what they put
    /// the rest of their run through, pointing at the runs section where every one is marked and
    /// explained. Empty when no counted run's setup or teardown failed.
    /// </summary>
    private static string PhaseFailuresCallout(ManagementReport r)
    {
        // Only counted runs feed the callout, so a failure inside an excluded run never raises it.
        List<ManagementRunRow> counted = r.CountedRuns().Where(x => x.PhaseFailures.Count > 0).ToList();

        if (counted.Count == 0)
        {
            return "";
        }

        // Only a failed setup takes tests away: a failed teardown runs after them, and its tests
        // already ran and were counted as they ended.
        List<ManagementRunRow> blocking = counted
            .Where(x => x.PhaseFailures.Any(f => f.Kind == "setup")).ToList();

        int toredDown = counted.Count(x => x.PhaseFailures.Any(f => f.Kind == "teardown"));
        // NotRun is summed only over runs whose setup failed, because only those runs had tests
        // held back.
        int blocked = blocking.Sum(x => x.NotRun);
        List<string> sentences = [];

        if (blocking.Count > 0)
        {
            sentences.Add(
                $"A setup failed in {Count(blocking.Count, "run")}; {Count(blocked, "test")} " +
                $"in {(blocking.Count == 1 ? "it" : "them")} did not run and " +
                $"{(blocked == 1 ? "is" : "are")} shown as blocked.");
        }

        if (toredDown > 0)
        {
            sentences.Add(
                $"A teardown failed in {Count(toredDown, "run")}; the tests before it are counted as they ended.");
        }

        // The section number is read from the enum, so renumbering the sections keeps this
        // cross-reference right.
        sentences.Add($"Section {(int)ManagementSection.Runs}, Runs, marks those runs and states each " +
            "failure with its reason below the table.");

        return $"<div class=\"callout warn\"><span class=\"title\">Setup and teardown failures</span>" +
            Encode(string.Join(" ", sentences)) + Close;
    }

    /// <summary>"{n} run" / "{n} runs" / "{n} tests" — whatever noun the caller is counting in.</summary>
    private static string Count(int n, string noun) => n.ToString(Invariant) + " " + noun + (n == 1 ? "" : "s");

    /// <summary>
    /// The report's own facts as pairs of rows for the two-column overview table. Only the fields
    /// somebody actually filled in appear — an empty field is not a blank row.
    /// </summary>
    private static string DetailRows(ManagementReportDetails details)
    {
        List<(string Key, string Value)> rows = [.. OptionalDetails(details)];
        StringBuilder builder = new();

        // Details are laid out two per row; an odd count leaves the last row's right half with an
        // empty key and a dash.
        for (int index = 0; index < rows.Count; index += 2)
        {
            (string Key, string? Value) right = index + 1 < rows.Count ? rows[index + 1] : ("", null);
            builder.Append(KvRow(rows[index].Key, rows[index].Value, right.Key, right.Value));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Blank details are dropped here, so the overview table and the cover only list filled-in
    /// fields; the null-forgiving operator is sound because the filter removed every null value.
    /// </summary>
    private static IEnumerable<(string Key, string Value)> OptionalDetails(ManagementReportDetails details) =>
        new (string Key, string? Value)[]
        {
            ("Author", Given(details.Author)),
            ("Prepared for", Given(details.PreparedFor)),
            ("Reference", Given(details.Reference)),
        }.Where(detail => detail.Value is not null)!;

    /// <summary>The value, or null when it is blank — an empty cell prints a dash on its own.</summary>
    private static string? Given(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string TestsTable(ManagementReport r)
    {
        var builder = new StringBuilder(BlockOpen).Append(Section(ManagementSection.Tests, "Tests"));

        builder.Append(
            "<table><thead><tr><th>Test</th><th class=\"num\">Runs</th><th class=\"num\">Passed</th>" +
            "<th class=\"num\">Failed</th><th class=\"num\">Skipped</th><th class=\"num\">Unclear</th>" +
            "<th class=\"num\">Broken</th><th class=\"num\">Blocked</th><th class=\"num\">Pass rate</th><th>Last</th></tr></thead><tbody>");

        foreach (ManagementTestRow test in r.Tests)
        {
            builder.Append(Invariant,
                $"<tr><td class=\"key\">{Encode(test.Name)}</td><td class=\"num\">{test.Runs}</td><td class=\"num\">{test.Counts.Passed}</td>" +
                $"<td class=\"num\">{test.Counts.Failed}</td><td class=\"num\">{test.Counts.Skipped}</td><td class=\"num\">{test.Counts.Unclear}</td>" +
                $"<td class=\"num\">{test.Counts.Broken}</td><td class=\"num\">{test.Counts.Blocked}</td>" +
                $"<td class=\"num\">{Rate(test.Counts)}</td><td>{StatusPill(test.LastStatus)}</td></tr>");
        }

        return builder.Append(TableEnd).Append(Close).ToString();
    }

    /// <summary>
    /// Section 4, Runs: one row per run, excluded runs greyed and runs with a failed setup or
    /// teardown marked, each with notes linking to the failures listed under the table; then the
    /// report's standing notes.
    /// </summary>
    private static string RunsTable(ManagementReport r)
    {
        // The references are built once from all runs and shared by the row notes and the details
        // list, so both cite the same F numbers.
        var failures = PhaseFailureRefs(r);
        var builder = new StringBuilder(BlockOpen).Append(Section(ManagementSection.Runs, "Runs"));

        builder.Append(
            "<table><thead><tr><th>Started</th><th>Run</th><th>Device</th>" +
            "<th class=\"num\">Passed</th><th class=\"num\">Failed</th><th class=\"num\">Not conclusive</th>" +
            "<th class=\"num\">Tests</th></tr></thead><tbody>");

        foreach (ManagementRunRow run in r.Runs)
        {
            // A row can be both excluded and marked as a phase failure; the classes are joined
            // with a space and the attribute is left out when neither applies.
            string?[] classes = [run.Excluded ? "excluded" : null, run.PhaseFailures.Count > 0 ? "phase-failed" : null];
            string rowClass = string.Join(' ', classes.OfType<string>());

            builder.Append(rowClass.Length > 0 ? $"<tr class=\"{rowClass}\">" : "<tr>")
                .Append(Invariant, $"<td class=\"key\">{Local(run.StartedAt)}</td>")
                .Append($"<td>{Encode(run.Title)}{(run.Excluded ? " (excluded)" : "")}")
                .Append(PhaseFailureNotes(failures.Where(f => f.Run == run)))
                .Append("</td>")
                .Append(Invariant, $"<td>{Encode(run.Device ?? Dash)}</td>")
                .Append(Invariant, $"<td class=\"num\">{run.Counts.Passed}</td><td class=\"num\">{run.Counts.Failed}</td>")
                .Append(Invariant, $"<td class=\"num\">{run.Counts.NotConclusive}</td><td class=\"num\">{run.Counts.Total}</td></tr>");
        }

        builder.Append(TableEnd).Append(PhaseFailureDetails(failures)).Append(Notes(r));

        return builder.Append(Close).ToString();
    }

    /// <summary>
    /// Every failed setup and teardown with its number — "F1", "F2", … in document order — which
    /// the table's notes and the failures section under it both quote.
    /// </summary>
    private static List<PhaseFailureRef> PhaseFailureRefs(ManagementReport r) =>
        r.Runs.SelectMany(run => run.PhaseFailures.Select(failure => (Run: run, Failure: failure)))
            .Select((x, i) => new PhaseFailureRef("F" + (i + 1).ToString(Invariant), x.Run, x.Failure)).ToList();

    /// <summary>The notes under a run's title, each pointing at its failure's row.</summary>
    private static string PhaseFailureNotes(IEnumerable<PhaseFailureRef> failures)
    {
        var builder = new StringBuilder();

        foreach (PhaseFailureRef failure in failures)
        {
            builder
                .Append("<div class=\"phase-note\">")
                .Append(Invariant, $"{failure.Noun} <span class=\"mono\">{Encode(failure.Failure.Name)}</span> {Encode(failure.Failure.Status.ToLowerInvariant())} ")
                .Append(Invariant, $"<a class=\"pf-ref\" href=\"#{failure.Target}\">{failure.Ref}</a>")
                .Append(Close);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The failures section, under the table: what each setup or teardown that did not pass
    /// recorded as its reason, each under "F{n}" — the same number as its notes.
    /// Empty when no run's setup or teardown failed.
    /// </summary>
    private static string PhaseFailureDetails(List<PhaseFailureRef> failures)
    {
        if (failures.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder(Eyebrow("Setup and teardown failures")).Append("<div class=\"phase-failures\">");

        foreach (PhaseFailureRef failure in failures)
        {
            // The not-run count is only mentioned on setup failures, since only those keep the
            // run's tests from running.
            string note = failure.Failure.Kind == "setup" && failure.Run.NotRun > 0
                ? $" {Count(failure.Run.NotRun, "test")} of this run did not run." : "";

            builder
                .Append(Invariant, $"<div class=\"phase-failure\" id=\"{failure.Target}\"><span class=\"pf-ref\">{failure.Ref}</span><div>")
                .Append(Invariant, $"<div class=\"pf-head\">{failure.Noun} <span class=\"mono\">{Encode(failure.Failure.Name)}</span> {StatusPill(failure.Failure.Status)}")
                .Append(Invariant, $"<span class=\"muted\"> · {Encode(failure.Run.Title)} · {Local(failure.Run.StartedAt)}</span></div>")
                .Append("<div>").Append(Encode((failure.Failure.Reason ?? "No reason was recorded.") + note)).Append(Close)
                .Append(Close).Append(Close);
        }

        return builder.Append(Close).ToString();
    }

    /// <summary>
    /// The report's standing notes under the runs table, numbered: how the figures are counted,
    /// then — where they apply — failed setups and excluded runs, and where the figures come from.
    /// </summary>
    private static string Notes(ManagementReport r)
    {
        var builder = new StringBuilder(Eyebrow("Important notes")).Append("<ol class=\"notes\">")
            .Append("<li>The pass rate counts the passed tests, warnings included, out of the passed and failed ones. ")
            .Append("The conclusive share counts the passed, warned, failed and skipped tests out of every counted test; ")
            .Append("unclear, broken and blocked tests are not conclusive. Discarded or deprecated tests count as nothing.</li>")
            .Append("<li>A setup that did not pass counts as one broken test. Teardowns are not counted.</li>");

        // This note is about counted runs, matching the callout; excluded runs with failures still
        // get their own markers in the table but do not add it.
        if (r.CountedRuns().Any(x => x.PhaseFailures.Count > 0))
        {
            builder.Append("<li>A setup that did not pass keeps the tests beneath it from running; they are shown as blocked. ")
                .Append("Every run with a failed setup or teardown is marked; the reason it recorded is stated below the table.</li>");
        }

        if (r.Runs.Any(x => x.Excluded))
        {
            builder.Append("<li>Excluded runs are listed for completeness and left out of every figure.</li>");
        }

        builder.Append("<li>Every figure comes from the recorded test results of the runs listed here; no AI model wrote or judged this report.</li>");

        return builder.Append("</ol>").ToString();
    }

    /// <summary>
    /// The cover page: the mark and wordmark, the eyebrow carrying the report's own kind and its
    /// period, the project name as title with the kind as its accent, the rule, then the fact
    /// grid — the report's head figures plus the title-page details. Every cover fact keeps a
    /// fixed order whatever data fills it in, so the page reads the same for every report.
    /// </summary>
    private static string Cover(ManagementReport r, int appendixEntries)
    {
        var builder = new StringBuilder("<div class=\"cover dark\">").Append(Watermark());

        builder.Append("<div class=\"top\">").Append(Logo(White))
            .Append("<div class=\"eyebrow\" style=\"margin-top:24px\">")
            .Append(Encode($"{ManagementKind} · {Period(r)}")).Append(Close)
            .Append("<h1>").Append(Encode(r.Project)).Append("<br><span class=\"accent\">")
            .Append(ManagementKind).Append("</span></h1>")
            .Append("<div class=\"rule\"><div class=\"g\"></div><div class=\"r\"></div></div>")
            .Append("<div class=\"facts\">")
            .Append(CoverFact("Test period", TestPeriod(r)))
            .Append(CoverFact("Software version", r.Details.SoftwareVersion))
            .Append(CoverFact("Runs", r.CountedRuns().Count().ToString(Invariant)))
            .Append(CoverFact("Pass rate", Rate(r.Totals)))
            .Append(CoverFact("Conclusive", Conclusive(r.Totals)))
            .Append(CoverFact("Devices", Join(r.Devices)))
            .Append(CoverFact("Plans", Join(r.Plans)))
            .Append(CoverFact("Tests", r.Totals.Total.ToString(Invariant)))
            .Append(CoverFact("Appendix", appendixEntries == 0 ? null : $"{appendixEntries} documents"));

        foreach ((string key, string? value) in OptionalDetails(r.Details))
        {
            builder.Append(CoverFact(key, value));
        }

        builder.Append(Close).Append(Close); // facts, top

        builder.Append("<div class=\"foot\">")
            .Append(Encode($"Generated by BridaVan Desktop on {Now()}. "))
            .Append("Every figure comes from the recorded test results of the runs listed in this report.")
            .Append(Close);

        return builder.Append(Close).ToString();
    }

    /// <summary>The closing page: wordmark, the report's own title and period, the brand tag line.</summary>
    private static string Closing(ManagementReport r) =>
        "<div class=\"closing dark\">" + Watermark() +
        "<div class=\"end\">End of Report</div><div class=\"middle\">" + Logo(White) +
        "<div class=\"tag\">" + Encode($"{ManagementKind} · {r.Project}") + "</div><div class=\"sub\">" + Encode($"{Period(r)} · generated {Now()}") + "</div>" +
        "<div class=\"short\"></div><div class=\"eyebrow\">Embedded · Desktop · Mobile</div>" +
        "<div class=\"line\">Any OS. <b>One</b> Driver.</div></div></div>";

    /// <summary>
    /// Section 5: every test execution with an execution report, in report order, its number and
    /// name pointing at its appended report where there is one; then a note on the executions
    /// that have none yet and those that cannot have one.
    /// </summary>
    private static void AppendExecutions(
        StringBuilder sb, ManagementReport r, IReadOnlyList<AppendixEntry> appendix, IReadOnlyDictionary<string, int>? pages)
    {
        // One lookup for the cross-reference link and its page below, instead of a linear scan
        // per row.
        Dictionary<(string RunFolder, string Test), AppendixEntry> byKey = appendix.ToDictionary(e => (e.RunFolder, e.Test));
        List<ManagementExecution> withReport = r.Executions.Where(e => e.HasReport).ToList();

        sb.Append(BlockOpen)
            .Append(Section(ManagementSection.Executions, "Test Execution Reports"));

        // Reports that exist but were not bundled get a notice, since their rows will then show
        // dashes instead of links.
        if (appendix.Count == 0 && withReport.Count > 0)
        {
            sb.Append("<div class=\"callout\">The execution reports were not bundled into this report.</div>");
        }

        if (withReport.Count > 0)
        {
            sb.Append(
                "<table class=\"executions\"><thead><tr><th>#</th><th>Test</th><th>Run</th><th>Date</th>" +
                "<th class=\"num\">Duration</th><th>Status</th><th class=\"num\">Page</th></tr></thead><tbody>");

            foreach (ManagementExecution execution in withReport)
            {
                sb.Append(ExecutionRow(execution, byKey.GetValueOrDefault((execution.RunFolder, execution.Test)), pages));
            }

            sb.Append(TableEnd);
        }

        // Executions without a report are split into those that may still get one and those that
        // cannot; the note is only written when either count is above zero.
        int pending = r.Executions.Count(e => !e.HasReport && e.CanHaveReport);
        int impossible = r.Executions.Count(e => !e.HasReport && !e.CanHaveReport);

        if (pending + impossible > 0)
        {
            sb.Append("<p class=\"muted\">").Append(Encode(MissingNote(withReport.Count, pending, impossible))).Append("</p>");
        }

        sb.Append(Close);
    }

    /// <summary>
    /// The note under the executions table: what there is, what is still to come, what cannot be.
    /// </summary>
    internal static string MissingNote(int reported, int pending, int impossible)
    {
        // When nothing has a report, the total is the pending and impossible executions together,
        // for example 2 + 1 gives "None of the 3 test executions…".
        List<string> parts =
        [
            reported == 0
                ? $"None of the {pending + impossible} test executions has an execution report, so none is listed."
                : $"Only the {reported} test executions with an execution report are listed.",
        ];

        if (pending > 0)
        {
            parts.Add(pending == 1 ? "1 more has none yet." : $"{pending} more have none yet.");
        }

        if (impossible > 0)
        {
            parts.Add(impossible == 1
                ? "1 cannot have one: it recorded no test result, or its run kept no conversation."
                : $"{impossible} cannot have one: they recorded no test result, or their run kept no conversation.");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// One row of the executions table: the appendix number and test name linking to the
    /// appended report where there is one, the run and its date, the duration, the status and
    /// the page the appended report starts on.
    /// </summary>
    private static string ExecutionRow(ManagementExecution execution, AppendixEntry? entry, IReadOnlyDictionary<string, int>? pages)
    {
        // The page is only linked when the entry has a bundled report and a page was measured for
        // it; otherwise a dash is shown.
        string page = entry is not null && pages is not null && pages.TryGetValue(entry.Id, out int number)
            ? Link(entry, number.ToString(Invariant))
            : Dash;

        // Without a bundled entry, the number prints a dash and the test name is plain text
        // instead of a link.
        return "<tr><td class=\"no\">" + (entry is null ? Dash : Link(entry, entry.Number)) + "</td>" +
               "<td class=\"key\">" + (entry is null ? Encode(execution.Test) : Link(entry, Encode(execution.Test))) + "</td>" +
               $"<td>{Encode(execution.Run)}</td><td>{Local(execution.StartedAt)}</td>" +
               $"<td class=\"num\">{Text(execution.Duration)}</td><td>{StatusPill(execution.Status)}</td>" +
               "<td class=\"num pg\">" + page + "</td></tr>";
    }

    /// <summary>A link to the appendix entry's place within the report.</summary>
    private static string Link(AppendixEntry entry, string html) => $"<a href=\"#{entry.Id}\">{html}</a>";

    /// <summary>
    /// A numbered section the way every report draws them: the number in front, the title
    /// resting on a navy rule.
    /// </summary>
    private static string Section(ManagementSection number, string title) =>
        $"<h2 class=\"section\"><span class=\"no\">{(int)number}.</span>{Encode(title)}</h2>";

    /// <summary>
    /// A chart as its own figure: a green eyebrow titling it and the inline SVG under it, the
    /// frame the report's other figures share. The caption, when there is one, explains what the
    /// plots leave out.
    /// </summary>
    private static string Figure(string title, string svg, string? note = null) =>
        $"<div class=\"figure\">{Eyebrow(title)}{svg}{(note is null ? "" : "<p class=\"figure-note\">" + Encode(note) + "</p>")}{Close}";

    /// <summary>
    /// Placed under the pass-rate plot only when its cut-off dropped any tests, naming what it
    /// shows and where the whole set is listed.
    /// </summary>
    private static string PassRateChartNote(ManagementReport r)
    {
        // Only tests with a non-zero pass-rate base are counted, which matches the 25-test cut-off
        // passed to the chart above; with 25 or fewer such tests no note is needed.
        int tests = r.Tests.Count(t => t.Counts.PassRateBase > 0);

        return tests > 25
            ? $"Showing the {25.ToString(Invariant)} tests with the lowest pass rate of " +
                $"{tests.ToString(Invariant)}. Section {(int)ManagementSection.Tests}, Tests, lists every test."
            : null!;
    }

    /// <summary>A figure's heading: an uppercase green whisper in the monospace voice.</summary>
    private static string Eyebrow(string text) =>
        "<div class=\"eyebrow\">" + Encode(text) + Close;

    private static string Cards(TestTally c) =>
        "<div class=\"cards five\">" +
        Card("Tests", c.Total.ToString(Invariant)) +
        Card("Pass rate", Rate(c)) +
        Card("Conclusive", Conclusive(c)) +
        Card("Passed", c.Passed.ToString(Invariant)) +
        Card("Warnings", c.Warnings.ToString(Invariant)) +
        Card("Failed", c.Failed.ToString(Invariant)) +
        Card("Skipped", c.Skipped.ToString(Invariant)) +
        Card("Unclear", c.Unclear.ToString(Invariant)) +
        Card("Broken", c.Broken.ToString(Invariant)) +
        Card("Blocked", c.Blocked.ToString(Invariant)) +
        Close;

    private static string Card(string key, string value) =>
        $"<div class=\"card\">{Eyebrow(key)}<div class=\"value\">{Encode(value)}{Close}{Close}";

    /// <summary>A two-column key/value row of the overview table.</summary>
    private static string KvRow(string key1, string? value1, string key2, string? value2) =>
        $"<tr><td class=\"label\">{key1}</td><td>{Text(value1)}</td><td class=\"label\">{key2}</td><td>{Text(value2)}</td></tr>";

    /// <summary>One cover fact: a small mono key above its value.</summary>
    private static string CoverFact(string key, string? value) =>
        $"<div><span class=\"k\">{key}</span><span class=\"v\">{Text(value)}</span>{Close}";

    /// <summary>A fact encoded for the page, with a dash standing in for an unknown one.</summary>
    private static string Text(string? value) => Encode(value ?? Dash);

    /// <summary>A status as a pill of its own status colour — the names are the tokens'.</summary>
    private static string StatusPill(string status) =>
        $"<span class=\"status s-{Encode(status)}\">{Encode(status)}</span>";

    /// <summary>The pass rate with its percent sign, or a dash when there is nothing to rate.</summary>
    private static string Rate(TestTally c) => c.PassRate is { } rate ? $"{rate}%" : Dash;

    private static string Conclusive(TestTally c) => BridaVan.Operations.Run.Engine.Results.TestOutcomes.ConclusiveText(c);

    private static string Join(IReadOnlyList<string> values) =>
        values.Count == 0 ? Dash : string.Join(", ", values);

    private static string Period(ManagementReport r) => $"{r.From:yyyy-MM-dd} – {r.To:yyyy-MM-dd}";

    /// <summary>The local first → last test execution of the counted runs, or null when there are none.</summary>
    private static string TestPeriod(ManagementReport r) =>
        r.FirstRunAt is { } first && r.LastRunAt is { } last ? $"{Local(first)} – {Local(last)}" : null!;

    /// <summary>The text every footer carries: the product and when the file was made.</summary>
    private static string FooterText() => $"Generated with BridaVan Desktop · {Now()}";

    private static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", Invariant);

    private static string Local(DateTimeOffset at) => at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Invariant);

    /// <summary>Start → end as hh:mm:ss, or null when either end is missing or out of order.</summary>
    private static string Duration(DateTimeOffset? start, DateTimeOffset? end) =>
        start is { } from && end is { } to && to >= from
            ? (to - from).ToString(@"hh\:mm\:ss", Invariant)
            : null!;

    /// <summary>Encodes text for HTML — the reports carry test names, reasons and paths.</summary>
    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Inlines every image a rendered fragment references as a local file inside the given
    /// folder, as an image data URI, so a standalone report carries its screenshots without a
    /// folder beside it. URLs, data URIs, sources outside the folder and unknown image types stay
    /// as they are.
    /// </summary>
    internal static string InlineImages(string html, string folder)
    {
        return ImageSource().Replace(html, match =>
        {
            // The attribute value comes out of rendered HTML, so entities such as "&amp;" are
            // decoded before the value is used as a file path.
            string source = WebUtility.HtmlDecode(match.Groups["src"].Value);

            // Remote URLs and existing data URIs are left alone; only relative or local sources
            // are candidates for inlining.
            if (source.Contains("://", StringComparison.Ordinal) || source.StartsWith("data:", StringComparison.Ordinal))
            {
                return match.Value;
            }

            // The folder is resolved on every match so the comparison below is between two full
            // paths of the same form; trimming and re-adding one separator gives exactly one at
            // the end whether or not the caller passed one.
            string folderPath =
                Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folderPath, source));
            string? mime = ImageMime(path);

            // The prefix check on the fully resolved path keeps a source such as "../x.png" or an
            // absolute path from reading a file outside the run's test folder; the trailing
            // separator added above stops a sibling folder like "run-2" from matching a folder
            // "run".
            if (path.StartsWith(folderPath, StringComparison.Ordinal) && mime is not null && File.Exists(path))
            {
                string base64 = Convert.ToBase64String(File.ReadAllBytes(path));
                return $"src=\"data:{mime};base64,{base64}\"";
            }
            else
            {
                return match.Value;
            }
        });
    }

    private static string? ImageMime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => null,
    };

    // The report's leading H1 title, which the header band already shows.
    [GeneratedRegex(@"\A\s*# [^\n]*\n", RegexOptions.None, 1000)]
    private static partial Regex LeadingTitle();

    // The bold status line, likewise shown by the header band.
    [GeneratedRegex(@"^\s*\*\*Status:\*\*[^\n]*\n", RegexOptions.Multiline, 1000)]
    private static partial Regex StatusLine();

    // A table cell holding a single uppercase word — a status candidate.
    [GeneratedRegex(@"<td>(?<s>[A-Z]+)</td>", RegexOptions.None, 1000)]
    private static partial Regex StatusCell();

    // Double-quoted src attributes, the form the rendered HTML uses.
    [GeneratedRegex(@"src=""(?<src>[^""]+)""", RegexOptions.None, 1000)]
    private static partial Regex ImageSource();

    /// <summary>
    /// The brand mark in one fill, sized by the <paramref name="cssClass"/> the caller sets and
    /// hidden from assistive technology.
    /// </summary>
    private static string Mark(string fill, string cssClass) =>
        $"<svg class=\"{cssClass}\" viewBox=\"0 0 141 141\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">" +
        $"<path fill-rule=\"evenodd\" clip-rule=\"evenodd\" fill=\"{fill}\" d=\"{MarkPath}\"/></svg>";

    /// <summary>The mark with the wordmark beside it, in the same fill.</summary>
    private static string Logo(string fill) =>
        $"<div class=\"logo\">{Mark(fill, "logo-mark")}" +
        $"<span class=\"logo-word\" style=\"color:{fill}\">BridaVan</span>{Close}";

    /// <summary>
    /// The mark for the page-margin header, where the document's own markup is not available: a
    /// base64 SVG data URI, filled in the report's navy.
    /// </summary>
    private static readonly string HeaderMark = "url(\"data:image/svg+xml;base64," + Convert.ToBase64String(
        Encoding.UTF8.GetBytes(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"11\" height=\"11\" viewBox=\"0 0 141 141\">" +
        "<path fill-rule=\"evenodd\" fill=\"#25244d\" d=\"" + MarkPath + "\"/></svg>")) + "\")";

    /// <summary>
    /// The printed page frame: an A4 page whose header carries the mark and the product name over
    /// a thin rule, whose footer carries the generation time at the left and the page count at
    /// the right. The cover and closing pages use a page without margins and without these boxes.
    /// </summary>
    private static string PageCss() =>
        "@page{size:A4;margin:27mm 17mm 24mm;\n  @top-left{content:" + HeaderMark +
        " \"  BridaVan\";font:400 7.5pt var(--font-sans);color:#55566c;vertical-align:bottom;" +
        "padding-bottom:3.2mm;margin-bottom:6mm;border-bottom:.5pt solid #dcdce6}\n" +
        "  @bottom-left{content:" + CssString(FooterText()) + ";font:400 7.5pt var(--font-sans);" +
        "letter-spacing:.04em;color:#55566c;vertical-align:top;padding-top:3.2mm;" +
        "margin-top:6mm;border-top:.5pt solid #dcdce6}\n" +
        "  @bottom-right{content:\"Page \" counter(page) \" / \" counter(pages);" +
        "font:400 7.5pt var(--font-sans);letter-spacing:.04em;color:#55566c;vertical-align:top;" +
        "padding-top:3.2mm;margin-top:6mm;border-top:.5pt solid #dcdce6} }\n" +
        "@page cover{margin:0;@top-left{content:none}@top-right{content:none}" +
        "@bottom-left{content:none}@bottom-right{content:none} }";

    /// <summary>
    /// Quotes text as a CSS string for a content descriptor: quotes and backslashes escaped,
    /// '&lt;' written as a CSS escape, and line breaks as spaces.
    /// </summary>
    private static string CssString(string text)
    {
        StringBuilder builder = new("\"");

        foreach (char c in text)
        {
            // The "<" escape keeps a value from closing the surrounding style element; the space
            // after "3C" ends the hex escape so the character that follows is not read as part of
            // it.
            builder.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '<' => "\\3C ", '\r' or '\n' => " ", _ => c.ToString(),
            });
        }

        return builder.Append('"').ToString();
    }

    /// <summary>One self-contained HTML page.</summary>
    private static string Document(string title, string body) =>
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>" + Encode(title)
        + "</title><style>" + RunReportHtmlWriter.BuildFontFaces() + Css + PageCss() + "</style></head>"
        + $"<body>{body}</body></html>";

    /// <summary>
    /// The watermark is always white and gets its size and position from the watermark class.
    /// </summary>
    private static string Watermark() => Mark(White, "watermark");
}
