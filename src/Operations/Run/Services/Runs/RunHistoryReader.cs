using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Shared.IO;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// Reads the run folders the platform wrote under the current project's agent_workspace: which runs are on disk,
/// their reports, downloads, stats and per-test verdicts, plus where each test came from.
/// </summary>
public sealed class RunHistoryReader(
    ProjectManager project,
    ExecutionReportService reports)
{
    private static readonly RunMeta NoMeta = new(0, null, default, null, null, null, null, RunSource.Unknown, null, null, null, null, null, null, null, null, null, null);

    private IReadOnlyList<string> _treeFiles = [];

    public List<RunSummary> ReadAll(IEnumerable<Run> liveRuns, IReadOnlySet<string> expandedRuns)
    {
        List<RunSummary> all = [];
        // The tree files are refreshed on every call, even when no workspaces root exists, so each
        // run read below sees the current tree.
        _treeFiles = TestsTreeFiles();
        if (WorkspacesRoot() is not { } workspacesRoot)
        {
            return [];
        }

        // Only unfinished runs count as live; their folders are skipped because they are still
        // being written.
        HashSet<string> live = liveRuns
            .Where(r => !r.IsEnded && !string.IsNullOrEmpty(r.AgentWorkspace))
            .Select(r => Path.GetFullPath(r.AgentWorkspace!))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var runDir in Directory.EnumerateDirectories(workspacesRoot))
        {
            // Full paths are compared with ordinal case, so the live set must be built with
            // GetFullPath in the same way.
            if (!live.Contains(Path.GetFullPath(runDir)) && !AtomicFile.IsTempPath(runDir))
            {
                all.Add(ReadRun(runDir));
            }
        }

        // Sorting happens before statuses are resolved; resolution only fills fields and does not
        // change the order.
        all = RunHistoryList.NewestFirst(all);

        // Only expanded nodes ever show what's on disk.
        foreach (var expanded in all.Where(r => expandedRuns.Contains(r.FullPath)))
        {
            // Verdicts are read only for expanded runs, which keeps collapsed runs cheap to list.
            ResolveTestStatuses(expanded);
        }

        return all;
    }

    /// <summary>Whether the platform wrote this run's folder.</summary>
    public static bool HasRunFolder(Run run) => !string.IsNullOrEmpty(run.AgentWorkspace) && Directory.Exists(run.AgentWorkspace);

    /// <summary>Whether two folders on disk are the same place, comparing their full paths case-insensitively.</summary>
    public static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The platform's <c>agent_workspace</c> root for the open project, or <c>null</c> while no project is open or
    /// the platform has written none.
    /// </summary>
    private string? WorkspacesRoot()
    {
        var projectPath = project.Current?.FullPath;
        if (string.IsNullOrEmpty(projectPath))
        {
            return null;
        }

        // The platform's run folders sit directly under this folder in the project root.
        var workspacesRoot = Path.Combine(projectPath, "agent_workspace");

        return Directory.Exists(workspacesRoot) ? workspacesRoot : null;
    }

    /// <summary>
    /// The open project's tests tree flattened to its files — read once per <see cref="ReadAll"/> and handed to
    /// every run's source resolution.
    /// </summary>
    private IReadOnlyList<string> TestsTreeFiles()
    {
        // A missing project, or a tests path that is not a folder, yields an empty list, and
        // source resolution then gets no tree files.
        if (project.Current is not { } open || open.Find(open.TestsPath) as Folder is not { } tree)
        {
            return [];
        }

        return TestSourceResolver.FilesUnder(tree);
    }

    /// <summary>
    /// One summary per test folder, each linking its execution report and the tree file the test came from.
    /// </summary>
    private static List<TestSummary> ReadTests(string runDir, TestSourceResolver sources) => [.. Directory
        .EnumerateDirectories(runDir)
        .OrderBy(Directory.GetCreationTimeUtc)
        .ThenBy(d => d)
        .Where(d => !string.Equals(Path.GetFileName(d), "downloads", StringComparison.Ordinal))
        .Select(d =>
        {
            var name = Path.GetFileName(d);

            return new TestSummary
            {
                Name = name,
                Folder = d,
                // {stem}_report.md — the file came from the original test's name, so the glob is the only way to
                // rediscover which .md is the report. Fall back to any .md otherwise.
                ReportPath = Directory.EnumerateFiles(d, "*_report.md").FirstOrDefault()
                             ?? Directory.EnumerateFiles(d, "*.md").FirstOrDefault(),
                SourcePath = sources.Resolve(name),
            };
        })];

    /// <param name="runDir">Run folder to read.</param>
    public RunSummary ReadRun(string runDir)
    {
        var name = Path.GetFileName(runDir);

        var summaryReport = Path.Combine(runDir, "summary_report.md");

        var conversation = Path.Combine(runDir, "conversation.json");

        var downloads = Path.Combine(runDir, "downloads");

        List<string> downloadedFiles = Directory.Exists(downloads)
            ? [.. Directory.EnumerateFiles(downloads).OrderBy(f => f, StringComparer.Ordinal)]
            : [];

        // A run without readable metadata gets NoMeta, whose Unknown source and nulls fill the
        // summary fields.
        var meta = RunFolder.ReadRunMeta(runDir) ?? NoMeta;
        // The tree files come from the last ReadAll, so calling ReadRun on its own uses whatever
        // list that call left behind.
        TestSourceResolver sources = new(meta.Tests, meta.TestFiles, _treeFiles);
        var tests = ReadTests(runDir, sources);

        foreach (var t in tests)
        {
            t.ReportState = reports.StateOf(runDir, t.Name);
        }

        RunSummary run = new()
        {
            DownloadsFolder = downloadedFiles.Count > 0 ? downloads : null,
            DownloadedFiles = downloadedFiles,
            Folder = name,
            FullPath = runDir,
            // {YYYY-MM-DD}_{HH-MM-SS} — the folder name already carries the start time.
            DisplayName = FormatTimestamp(name),
            Tests = tests,
            Stats = RunFolder.ParseRun(runDir),
            Plan = meta.Plan,
            Label = meta.Label,
            PlannedTestFiles = meta.TestFiles,
            PlannedTests = meta.Tests,
            Target = meta.Target,
            ProfileId = meta.ProfileId,
            Source = meta.Source,
            SourceDetail = meta.SourceDetail,
            StartedAt = meta.StartedAt == default ? null : meta.StartedAt,
            ExecutionStartedAt = meta.ExecutionStartedAt,
            EndedAt = meta.EndedAt,
            TotalCost = RunFolder.TotalCost(runDir, meta),
            ProfileName = meta.ProfileName,
            Failure = meta.Failure,
            SummaryReportPath = System.IO.File.Exists(summaryReport) ? summaryReport : null,

            // Every HTML report in the folder and its subfolders, in the order they were written: creation time,
            // with the name to break ties — both stable across repeated reads.
            HtmlReports = Directory
                .EnumerateFiles(runDir, "*.html", SearchOption.AllDirectories)
                .OrderBy(System.IO.File.GetCreationTimeUtc)
                .ThenBy(f => f, StringComparer.Ordinal)
                .ToList(),

            ConversationPath = System.IO.File.Exists(conversation) ? conversation : null,
        };

        return run;
    }

    /// <summary>{YYYY-MM-DD}_{HH-MM-SS} → {YYYY-MM-DD}  {HH:MM:SS}.</summary>
    private static string FormatTimestamp(string folder)
    {
        var parts = folder.Split('_', 2);
        // Only the first underscore splits, so "2024-05-01_10-20-30" becomes "2024-05-01
        // 10:20:30"; a name without one is returned unchanged.
        return parts.Length == 2 ? $"{parts[0]}  {parts[1].Replace('-', ':')}" : folder;
    }

    /// <summary>
    /// Fills in every test verdict not yet known, preferring the run's stats index and falling back to the test's
    /// folder on disk.
    /// </summary>
    public static void ResolveTestStatuses(RunSummary run)
    {
        foreach (var test in run.Tests)
        {
            // ??= keeps any status already known; the stats index is tried before reading the
            // test's folder.
            test.Status ??= run.Stats?.StatusFor(test.Name) ?? RunFolder.ReadTestStatus(run.FullPath, test.Name);
        }
    }

    /// <summary>
    /// A test file's verdict, read off the given run, or off the workspace's own test folder when no run is given.
    /// </summary>
    public static string? ResolveTestVerdict(RunSummary? run, string workspace, string file)
    {
        var file_no_ext = Path.GetFileNameWithoutExtension(file);

        // The run's test folder uses the sanitized name, while the stats index and test names may
        // use the raw stem, so both forms are tried.
        var folder = TestTree.SanitizeFilename(file_no_ext);

        var wire = TestOutcomes.FromReportVerdict(run is null ? VerdictFromWorkspace(workspace, folder) : VerdictFromRun(run, file_no_ext, folder));

        // A verdict that TestOutcomes does not recognise gives null instead of a display value.
        return wire is { } outcome ? TestOutcomeDisplay.ConvoWire(outcome) : null;
    }

    private static string? VerdictFromRun(RunSummary run, string stem, string folder)
    {
        // A test is matched by either the raw stem or the sanitized folder name, ignoring case.
        var status = run.Tests.FirstOrDefault(t => string.Equals(t.Name, stem, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(t.Name, folder, StringComparison.OrdinalIgnoreCase))?.Status;

        return status ?? run.Stats?.StatusFor(stem) ?? RunFolder.ReadTestStatus(run.FullPath, folder);
    }

    /// <summary>
    /// An empty workspace path gives no verdict instead of reading relative to the current
    /// directory.
    /// </summary>
    private static string? VerdictFromWorkspace(string workspace, string folder) => string.IsNullOrEmpty(workspace) ? null : RunFolder.ReadTestStatus(workspace, folder);
}
