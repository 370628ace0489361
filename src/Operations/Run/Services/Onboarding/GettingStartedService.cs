using System.Collections.Concurrent;
using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Analytics.Events;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Services.Onboarding;

/// <summary>
/// Drives the Getting started widget. The journey prefs come from the
/// onboarding journey; this service layers the project's run history on top
/// to derive every tick.
/// </summary>
public sealed class GettingStartedService : IDisposable, IOnboardingMilestones
{
    private readonly ProjectManager _projects;
    private readonly IRunQueue _runs;
    private readonly OnboardingJourney _journey;
    private readonly IDesktopAnalytics _analytics;
    /// <summary>
    /// Set to 1 by OnChanged when a refresh is already queued, and cleared to 0 once RefreshAsync
    /// holds the gate, so events that arrive during a refresh still queue exactly one more.
    /// </summary>
    private int _queued;
    /// <summary>
    /// Only one refresh reads and applies at a time; later callers wait instead of interleaving
    /// their snapshots.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Ids whose save is still in flight. Apply merges them into every re-read so a broadcast
    /// arriving mid-save cannot hide them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _savingCoachMarks = new(StringComparer.Ordinal);

    public GettingStartedService(
        ProjectManager projects,
        IRunQueue runs,
        OnboardingJourney journey,
        IDesktopAnalytics? analytics = null)
    {
        // A missing analytics sink becomes the no-op instance, so Capture calls never need a null
        // check.
        _analytics = analytics ?? NoAnalytics.Instance;
        _projects = projects;
        _runs = runs;
        _journey = journey;
        ((IProjectScope)_projects).Changed += OnChanged;
        _runs.RunStarted += OnRunChanged;
        _runs.RunCompleted += OnRunChanged;
        _journey.Changed += OnChanged;
        // Primes the state at construction rather than waiting for the first event.
        OnChanged();
    }

    public event Action? Changed;

    public bool IsActive { get; private set; }
    public bool IsRunning { get; private set; }
    public bool IsComplete => Progress.IsComplete;
    public bool IsCelebrating { get; private set; }
    public bool IsMinimized { get; private set; }

    public Task SetMinimizedAsync(bool minimized) => _journey.SetWidgetMinimizedAsync(minimized);

    /// <summary>The person dismissed the closing card for good.</summary>
    public async Task DismissCelebrationAsync()
    {
        await _journey.DismissFirstPassCardAsync();
        _analytics.Capture(new FirstPassCardClosed(FirstPassCardVia.Dismiss));
    }

    /// <summary>The closing card's other exit: they are writing their own tests.</summary>
    public async Task TestPlanCreatedAsync()
    {
        // Only acts while the closing card is showing, so creating a test plan at any other time
        // records no card-closed event.
        if (!IsCelebrating) return;
        await _journey.DismissFirstPassCardAsync();
        _analytics.Capture(new FirstPassCardClosed(FirstPassCardVia.PlanCreated));
    }

    /// <summary>
    /// The report URL the widget's last step points at, or the runs list when
    /// there is no run folder.
    /// </summary>
    public static string ReportUrl(string? folder) =>
        folder != null ? $"/runs?run={Uri.EscapeDataString(folder)}&view=report" : "/runs";

    public string? FirstTestPath { get; private set; }
    public string? LatestRunFolder { get; private set; }

    public string? LatestPassedRunFolder { get; private set; }

    public Task MarkTestOpenedAsync() => _journey.MarkFirstTestOpenedAsync();

    public Task MarkResultsViewedAsync() => _journey.MarkResultsViewedAsync();

    /// <summary>
    /// Starts with every fact false until the first refresh lands.
    /// </summary>
    public GettingStartedProgress Progress { get; private set; } = GettingStartedProgress.From(
        new GettingStartedFacts(false, false, false, false, false));

    private IReadOnlySet<string> _seenCoachMarks = new HashSet<string>();

    public bool HasSeenCoachMark(string id) => _seenCoachMarks.Contains(id);

    public async Task MarkCoachMarkSeenAsync(string id)
    {
        // The journey broadcast's re-read would drop an id the store has not
        // committed yet. Hold it in the view until the put returns, so every
        // toggle inside the save's debounce window survives.
        _savingCoachMarks[id] = 0;
        // Replaces the set rather than mutating it, so readers holding the old reference never see
        // it change underneath them.
        _seenCoachMarks = new HashSet<string>(_seenCoachMarks, StringComparer.Ordinal) { id };
        try { await _journey.MarkCoachMarkSeenAsync(id); }
        finally { _savingCoachMarks.TryRemove(id, out _); }
    }

    public async Task DismissAsync()
    {
        await _journey.DismissGettingStartedAsync();
        // Records the step the person had reached when they dismissed, taken from the progress as
        // last applied.
        _analytics.Capture(new GettingStartedDismissed(OnboardingRecorder.KindOf(Progress.Next)));
    }

    public async Task RefreshAsync()
    {
        await _refreshGate.WaitAsync();
        // Cleared after the gate is taken: an event landing from here on queues a fresh refresh
        // that will read newer state.
        Interlocked.Exchange(ref _queued, 0);
        try { Apply(await ReadAsync()); }
        catch (Exception e) when (Boundary.Tolerates(e)) { return; }
        finally { _refreshGate.Release(); }

        // Raised outside the gate and skipped when a tolerated exception ended the refresh, so
        // listeners only hear about applied state.
        Changed?.Invoke();
    }

    /// <summary>Gathers the journey state and the project's run history.</summary>
    private async Task<Snapshot> ReadAsync()
    {
        var project = _projects.Current;
        var started = await _journey.IsStartedAsync()
            && await _journey.IsJourneyProjectAsync(project?.FullPath);
        var completedBefore = await _journey.IsGettingStartedCompletedAsync();
        var celebrationPending = await _journey.ShouldShowFirstPassCardAsync();

        // With no project, no started journey, or a journey already completed with no card
        // pending, the run history is not read and the snapshot carries only journey flags.
        if (project == null || !started || (completedBefore && !celebrationPending))
            return new Snapshot(project != null, Array.Empty<RunStats>(), null, false, started, false,
                false, false, celebrationPending, false, completedBefore, await _journey.GetSeenCoachMarksAsync());

        // The completion check wants passes after the journey restart, not
        // the project's whole run history: a teammate's earlier green under
        // the same project name must not tick a box the person has not won.
        var since = await _journey.GetRestartedAtAsync();
        // File-system reads run on the thread pool to keep them off the caller's thread.
        var all = await Task.Run(() => RunHistory.Collect(project.FullPath));
        var history = all.Where(r => !since.HasValue
            || (r.Timestamp is { } by && by >= since.Value)).ToList();
        var tests = await Task.Run(() => CollectTests(project.FullPath, project.TestsPath));
        var first = FirstTest.Pick(project.FullPath, tests);
        // Any run not yet ended counts as running, whichever test it belongs to.
        var running = _runs.GetRuns().Any(r => !r.IsEnded);
        var shown = await _journey.ShouldShowGettingStartedAsync();
        var opened = await _journey.HasOpenedFirstTestAsync();
        var viewed = await _journey.HasViewedResultsAsync();
        var minimized = await _journey.IsWidgetMinimizedAsync();

        return new Snapshot(true, history, first, running, started, shown,
            opened, viewed, celebrationPending, minimized, completedBefore,
            await _journey.GetSeenCoachMarksAsync());
    }

    private void Apply(Snapshot s)
    {
        ApplyProgress(s);
        if (Progress.IsComplete && !s.CompletedBefore)
            _ = MarkCompletedAsync();
        // A journey completed earlier counts as done even if the filtered history no longer proves
        // every step.
        var done = Progress.IsComplete || s.CompletedBefore;
        IsActive = s.HasProject && s.Started && s.Shown && !done;
        IsCelebrating = s.HasProject && done && s.CelebrationPending;
        IsMinimized = s.Minimized;
        _seenCoachMarks = new HashSet<string>(
            s.SeenCoachMarks.Concat(_savingCoachMarks.Keys), StringComparer.Ordinal);
    }

    private async Task MarkCompletedAsync()
    {
        try { await _journey.MarkGettingStartedCompletedAsync(); }
        catch (Exception e) when (Boundary.Tolerates(e)) { }
    }

    private void ApplyProgress(Snapshot s)
    {
        // Takes the latest run with at least one passing test; the run does not need to be fully
        // green.
        var passed = s.History.LastOrDefault(r => r.Passed > 0);
        Progress = GettingStartedProgress.From(new GettingStartedFacts(
            s.OpenedTest,
            s.History.Count > 0 || s.Running,
            s.Running,
            passed != null,
            s.ViewedResults));
        IsRunning = s.Running;
        FirstTestPath = s.FirstTestPath;
        // Assumes the history is ordered oldest first, so the last entry is the newest run.
        LatestRunFolder = s.History.Count > 0 ? s.History[^1].Folder : null;
        LatestPassedRunFolder = passed?.Folder;
    }

    public void Dispose()
    {
        ((IProjectScope)_projects).Changed -= OnChanged;
        _runs.RunStarted -= OnRunChanged;
        _runs.RunCompleted -= OnRunChanged;
        _journey.Changed -= OnChanged;
    }

    private static List<string> CollectTests(string root, string testsPath)
    {
        var testsDir = Path.Combine(root, testsPath);
        // A missing tests folder yields an empty list instead of throwing.
        return Directory.Exists(testsDir) ? TestTree.CollectAllTestFiles(testsDir) : [];
    }

    private void OnChanged()
    {
        // Two events usually land together; the queued flag folds them into
        // one refresh no matter how many asked.
        if (Interlocked.Exchange(ref _queued, 1) == 1) return;
        _ = RefreshAsync();
    }

    private void OnRunChanged(Services.Runs.Run _) => OnChanged();

    /// <summary>Everything one tick needs, gathered off the Blazor thread.</summary>
    private sealed record Snapshot(
        bool HasProject,
        IReadOnlyList<RunStats> History,
        string? FirstTestPath,
        bool Running,
        bool Started,
        bool Shown,
        bool OpenedTest,
        bool ViewedResults,
        bool CelebrationPending,
        bool Minimized,
        bool CompletedBefore,
        IReadOnlySet<string> SeenCoachMarks);
}
