using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// Renders a run as plain JUnit XML.
public static partial class ReportJUnit
{
    /// The whole run, one suite. Lifecycle phases appear as their own test cases so a
    /// failed beforeAll is not mistaken for a failed test; passing ones stay out.
    public static string RunSummary(RunSummaryDocument doc, string runDir)
    {
        // Lifecycle rows are kept only when the tally counts them, so passing phases add no case
        // while failed ones still show up as their own test case.
        var tests = doc.Tests.Where(r => !TestTally.IsLifecycleName(r.Name) || TestTally.Counts(r.Name, r.Status));
        return JUnitXml.Write(doc.Run.Folder, [Suite(doc.Run, runDir, tests.Select(r => (r.Name, r.Status)))]);
    }

    /// One test as it stood in this run — single case, with the evidence attached.
    public static string ExecutionReport(ExecutionReportDocument doc, string runDir)
    {
        var junitCase = new JUnitCase(doc.Test, doc.File ?? doc.Run.Folder, doc.Status, doc.Reason,
            doc.StartedAt is { } from && doc.EndedAt is { } to && to >= from ? to - from : null,
            doc.Markdown ?? null, doc.Markdown is { } m ? Screenshots(m, Path.Combine(runDir, doc.Test)) : null);
        return JUnitXml.Write(doc.Run.Folder, [new JUnitSuite(SuiteName(doc.Run), doc.Run.StartedAt, [junitCase], Properties(doc.Run))]);
    }

    /// Management spans many runs: one suite each, so every run keeps its own counts,
    /// time and provenance.
    public static string Management(ManagementReport report, IReadOnlyList<ManagementRunRecord> runs)
    {
        // ToDictionary throws on a duplicate folder, so the run records must hold each folder
        // once; report rows with no matching record are skipped.
        var byFolder = runs.ToDictionary(r => r.Folder, StringComparer.Ordinal);
        var suites = report.CountedRuns().Where(row => byFolder.ContainsKey(row.Folder)).Select(row =>
        {
            var record = byFolder[row.Folder];
            var run = ReportRunInfo.Of(record.Path) with { Plan = record.Plan, Device = record.Device };
            return Suite(run, record.Path, record.Tests.Select(t => (t.Name, t.Status)), record.Title, record.StartedAt);
        });
        return JUnitXml.Write($"{report.Project} {report.From:yyyy-MM-dd} – {report.To:yyyy-MM-dd}", suites);
    }

    private static JUnitSuite Suite(ReportRunInfo run, string runDir, IEnumerable<(string Name, string Status)> tests, string? title = null, DateTimeOffset? startedAt = null) =>
        new(title ?? SuiteName(run), startedAt ?? run.StartedAt, [.. tests.Select(t => Case(runDir, run.Folder, t.Name, t.Status))], Properties(run));

    private static JUnitCase Case(string runDir, string runFolder, string name, string status)
    {
        // Lifecycle phases keep their verdicts in a separate phase store, so reading them as
        // ordinary tests would find nothing.
        var verdict = TestTally.IsLifecycleName(name) ? TestResultStore.TryReadPhase(runDir, name) : TestResultStore.TryRead(runDir, name);
        // Without a stored verdict the case falls back to the run folder as its file and carries
        // no reason or duration.
        return new JUnitCase(name, verdict?.File ?? runFolder, status, verdict?.Reason, verdict?.Duration, null, null);
    }

    private static string SuiteName(ReportRunInfo run) => run.Plan ?? run.Folder;

    private static List<KeyValuePair<string, string>> Properties(ReportRunInfo run) =>
    [
        new("run", run.Folder), new("plan", run.Plan), new("device", run.Device), new("model", run.Model), new("appVersion", run.AppVersion),
    ];

    /// Attachments for CI: the screenshots the report embeds, when they stay inside the
    /// folder. Containment is what keeps a `![x](/etc/passwd)` in a model-written report
    /// from reaching the artifact.
    internal static List<string> Screenshots(string markdown, string folder)
    {
        // The trailing separator makes the prefix check exact: a root of "/a/run" must not accept
        // a sibling like "/a/run2/x.png".
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return
        [
            .. MarkdownImage().Matches(markdown).Select(m => m.Groups["src"].Value)
                .Where(src => !src.Contains("://", StringComparison.Ordinal) && !src.StartsWith("data:", StringComparison.Ordinal))
                .Select(src => Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(src))))
                .Where(path => path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path)).Distinct(StringComparer.Ordinal),
        ];
    }

    /// <summary>
    /// The match timeout of 1000 ms bounds the time spent on hostile model-written markdown; an
    /// optional angle-bracketed source and a quoted title are allowed.
    /// </summary>
    [GeneratedRegex(@"!\[[^\]]*\]\(\s*<?(?<src>[^)\s>]+)>?(?:\s+""[^""]*"")?\s*\)", RegexOptions.None, 1000)]
    private static partial Regex MarkdownImage();
}
