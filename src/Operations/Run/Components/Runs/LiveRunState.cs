using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The Runs page's live side: the run shown in the main pane, the running run whose tests are
/// listed in the sidebar, its conversation and each queued run's progress.
/// </summary>
public sealed class LiveRunState(ProjectManager project)
{
    private Services.Runs.Run? _subscribed;
    private Action? _onChanged;

    /// <summary>The run whose live conversation the main pane shows; null while history is shown.</summary>
    public Services.Runs.Run? Active { get; set; }

    /// <summary>The run whose tests the sidebar lists live; it stays while one of its tests is open.</summary>
    public Services.Runs.Run? Expanded { get; private set; }

    public IReadOnlyList<LiveTestRow> Tests { get; private set; } = [];

    /// <summary>Bare names of the files the expanded run downloaded so far.</summary>
    public IReadOnlyList<string> Downloads { get; private set; } = [];

    /// <summary>The active run's conversation as the log shows it.</summary>
    public IReadOnlyList<ConversationMessage> Convo { get; private set; } = [];

    /// <summary>Each run's counter and remaining time, by run id.</summary>
    public Dictionary<string, RunProgress> Progress { get; } = new(StringComparer.Ordinal);

    /// <summary>How long each test took before, for the estimates.</summary>
    public TestDurationHistory DurationHistory { get; set; } = TestDurationHistory.Empty;

    /// <summary>Shows <paramref name="run"/> live; <paramref name="onChanged"/> is called on each of its changes until another run is shown.</summary>
    public void Show(Services.Runs.Run run, Action onChanged)
    {
        Unsubscribe();
        Active = Expanded = run;
        _subscribed = run;
        _onChanged = onChanged;
        run.Changed += onChanged;
        RefreshConvo();
        RefreshOverview();
    }

    public void RefreshConvo()
    {
        Convo = Active is { } run
            ? ReporterMapper.ToConvoLog(run.GetMessages(), file => RunHistoryReader.ResolveTestVerdict(null, run.AgentWorkspace, file))
            : [];
    }

    /// <summary>Re-reads the expanded run's tests (their verdicts and reports) and downloads.</summary>
    public void RefreshOverview()
    {
        if (Expanded is not { } run || project.Current is null)
        {
            Tests = [];
            Downloads = [];
            return;
        }

        var segments = TestExecutionSegmenter.Segment(run.GetMessages());
        var planned = run.PlannedTests ?? [];
        var rows = new List<LiveTestRow>(planned.Count);
        for (var i = 0; i < planned.Count; i++)
        {
            var name = planned[i];
            // Plan order is emission order: the i-th segment is the i-th planned test.
            var segment = i < segments.Count ? segments[i] : null;
            var outcome = TestOutcomes.FromReportVerdict(RunFolder.ReadTestStatus(run.AgentWorkspace, name))
                          ?? TestOutcomes.FromPhaseEnd(segment?.Status)
                          ?? (segment is null ? TestOutcome.Pending : segment.Status is null ? TestOutcome.Running : TestOutcome.Unclear);
            var report = ExecutionReportSidecar.ReportPathFor(run.AgentWorkspace, name);
            rows.Add(new LiveTestRow(name, Path.Combine(run.AgentWorkspace, name), outcome,
                TestOutcomeDisplay.ConvoLabel(outcome), File.Exists(report) ? report : null));
        }

        Tests = rows;
        var downloads = Path.Combine(run.AgentWorkspace, "downloads");
        Downloads = Directory.Exists(downloads)
            ? [.. Directory.EnumerateFiles(downloads).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)]
            : [];
    }

    public void RefreshProgress(Services.Runs.Run run)
    {
        if (run.PlannedTests is { } planned)
        {
            Progress[run.RunId] = RunProgress.From(planned, run.GetMessages(), DurationHistory);
        }
    }

    /// <summary>A run ended: its progress, and what the page shows of it, are brought up to its end.</summary>
    public void Complete(Services.Runs.Run run)
    {
        RefreshProgress(run);
        if (Expanded?.RunId == run.RunId) RefreshOverview();
        if (Active?.RunId == run.RunId) RefreshConvo();
    }

    /// <summary>
    /// After a rescan, the open test of the expanded run as a fresh summary built from its live row
    /// (its report text kept when the report is the same); null when the open test is none of the
    /// live run's, or the run has ended and its history lists it.
    /// </summary>
    public TestSummary? OpenTest(IReadOnlyList<RunSummary> runs, RunSummary? selectedRun, TestSummary? selectedTest, string selectedRunFolder)
    {
        if (selectedRun is not null || selectedTest is null || Expanded is not { } live
            || !RunHistoryReader.SameFolder(selectedRunFolder, live.AgentWorkspace))
        {
            return null;
        }

        if (live.IsEnded && runs.Any(r => RunHistoryReader.SameFolder(r.FullPath, live.AgentWorkspace)))
        {
            return null;
        }

        RefreshOverview();
        return Tests.FirstOrDefault(r => r.Folder == selectedTest.Folder) is { } row
            ? new TestSummary
            {
                Name = row.Name,
                Folder = row.Folder,
                ReportPath = row.ReportPath,
                Status = row.Label,
                Report = row.ReportPath == selectedTest.ReportPath ? selectedTest.Report : null,
            }
            : null;
    }

    /// <summary>Another project was opened: nothing live of the previous one stays.</summary>
    public void Reset()
    {
        Unsubscribe();
        Active = Expanded = null;
        Tests = [];
        Downloads = [];
        Convo = [];
        Progress.Clear();
    }

    /// <summary>Stops listening to the shown run.</summary>
    public void Unsubscribe()
    {
        if (_subscribed is { } run && _onChanged is { } handler)
        {
            run.Changed -= handler;
        }

        _subscribed = null;
        _onChanged = null;
    }
}
