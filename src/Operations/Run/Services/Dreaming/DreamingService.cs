#pragma warning disable CA1031 // The pass's failure is data, surfaced in state.

using System.Diagnostics;
using File = System.IO.File;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// The Dreaming runtime of the open project: the pass orchestration, its switch and its
/// value, the pending queue, the baseline accounting, and the apply/revert bookkeeping — single
/// ownership, same reasoning as <see cref="UsageMeter"/>: one place that activates it and schedules runs.
///
/// The model layer stays pure — <see cref="DreamReflector"/>, <see cref="DreamAnalyzer"/>, and
/// <see cref="DreamOutcome"/> know nothing of a project, a window, or a UI; this class gathers the
/// evidence, hands it to them, and persists what they produce.
/// </summary>
public sealed class DreamingService : IDisposable
{
    /// <summary>
    /// Scale for a completion percentage.
    /// </summary>
    private const double PercentScale = 100.0;

    private readonly DreamReflector _reflector = new();
    private readonly DreamAnalyzer _analyzer = new();
    private readonly DreamConsolidator _consolidator = new();
    private readonly ICurrentProject _projects;
    private readonly DreamingStore _store;
    private readonly DreamProviderFactory _providerFactory;
    private readonly IRunsFinished _runs;
    private readonly DreamingSettings _config;
    private readonly UsageMeter _meter;
    private readonly DreamingActivitySignal _activity;

    private DreamingState _passPhase = DreamingState.Idle;

    /// <summary>
    /// The project the running pass analyses — the root its bookkeeping is committed to, even after a
    /// switch away. Null when idle.
    /// </summary>
    private string? _sessionProjectPath;

    private DreamProgress? _progress;
    private string? _lastError;
    private string? _lastNotice;

    /// <summary>
    /// The project instance last seen — a different instance means a switch,
    /// whose notice is per-project news (<see cref="OnProjectChanged"/>).
    /// </summary>
    private object? _lastProject;

    /// <summary>
    /// This process holds the project's pass lock — taken in <see cref="AnalyzeAsync"/>'s
    /// take-or-refuse, released when the pass ends.
    /// </summary>
    private bool _holdsPass;

    /// <summary>
    /// The role inventory every project has, as folders under the tests root.
    /// </summary>
    private static readonly (ProposalTarget Role, string Folder)[] FolderSpecials = [
        (ProposalTarget.Rules, "rules"),
        (ProposalTarget.Ui, "ui"),
        (ProposalTarget.Setup, "setup"),
        (ProposalTarget.Teardown, "teardown"),
    ];

    public DreamingService(
        ICurrentProject projects,
        DreamingStore store,
        DreamProviderFactory providerFactory,
        IRunsFinished runs,
        DreamingSettings config,
        UsageMeter meter,
        DreamingActivitySignal activity)
    {
        _projects = projects;
        _store = store;
        _providerFactory = providerFactory;
        _runs = runs;
        _config = config;
        _meter = meter;
        _activity = activity;

        _runs.RunFinished += OnRunCompleted;
        _store.Changed += OnStoreChanged;
        _config.Changed += OnConfigChanged;
        _projects.Changed += OnProjectChanged;
        _lastProject = _projects.Current;

        // Load the per-user switch before the first recount: the floor sync (Recount →
        // SyncActivationFloor) needs it, or a relaunch would treat every existing run as new.
        _config.LoadAsync();
        Recount();
    }

    /// <summary>
    /// The panel's view of the Dreaming state. A pass's Analyzing/Failed phase shows only
    /// while the open project is the one the pass started in.
    /// Another process's pass (lock held) reports
    /// <see cref="DreamingState.Analyzing"/>: this process takes no stale-results claim from a pass that
    /// did not start its own — it picks the results up at the next recompute instead.
    /// </summary>
    public DreamingState State
    {
        get
        {
            // An Analyzing or Failed phase from a pass on another project falls through to the
            // queue-based state of the open project.
            if (_passPhase is DreamingState.Analyzing or DreamingState.Failed && SessionBelongsToCurrentProject)
            {
                return _passPhase;
            }

            // Another process's pass: announce just that — its results reach the
            // queue when they land, recounted then; only Idle claims "up to date".
            if (PassRunsElsewhere)
            {
                return DreamingState.Analyzing;
            }

            return HasPendingReview ? DreamingState.ResultsReady : DreamingState.Idle;
        }
    }

    /// <summary>
    /// Whether the pass state still belongs to the open project. A pass analyses the project it started
    /// in — after a switch away, progress and error describe a project the
    /// panel no longer shows. Results still commit to the session project once the pass completes;
    /// this guard only scopes the <em>UI projection</em>.
    /// </summary>
    private bool SessionBelongsToCurrentProject
    {
        get
        {
            if (_sessionProjectPath is not null)
            {
                Project? current = _projects.Current;
                return current is not null && string.Equals(current.FullPath, _sessionProjectPath, StringComparison.Ordinal);
            }

            // No pass session: nothing to scope.
            return true;
        }
    }

    /// <summary>
    /// Runs eligible for the next pass — qualifying runs carrying at least one test after the
    /// activation floor and its newest analysis. Panel subtext, recounted on <em>run completion</em>
    /// (never per line).
    /// </summary>
    public int RunsToAnalyze { get; private set; }

    /// <summary>
    /// The threshold over <see cref="RunsToAnalyze"/> — recounted with it.
    /// </summary>
    public DreamingReadiness Readiness { get; private set; } = new DreamingReadiness(0);

    /// <summary>
    /// The project's switch: off means reflection and analysis make no calls at all.
    /// </summary>
    public bool Enabled => _config.Enabled;

    /// <summary>
    /// What is happening right now — present while analyzing, so the panel can say what and show that
    /// things are happening, null idle or on a project other than the session's.
    /// </summary>
    public DreamProgress? Progress => SessionBelongsToCurrentProject ? _progress : null;

    /// <summary>
    /// The pending change proposals, ready for their tests' review.
    /// </summary>
    public IReadOnlyList<DreamProposal> Pending => _store.Pending;

    /// <summary>
    /// The queued advisories — read-only judgment calls.
    /// </summary>
    public IReadOnlyList<DreamAdvisory> PendingAdvisories => _store.PendingAdvisories;

    public bool HasPendingReview => _store.Pending.Count > 0 || _store.PendingAdvisories.Count > 0;

    /// <summary>
    /// What the last pass did and cost — the panel line.
    /// </summary>
    public DreamSessionSummary? LastSession => _store.LastSession;

    /// <summary>
    /// How many passes have completed for the open project: zero means its very first pass hasn't
    /// landed yet.
    /// </summary>
    public int SessionCount => _store.SessionCount;

    /// <summary>
    /// A failed pass's reason — data, never an exception. Scoped like progress:
    /// switching away hides it.
    /// </summary>
    public string? LastError => SessionBelongsToCurrentProject ? _lastError : null;

    /// <summary>
    /// A notice for the panel: another process's pass, a skipped apply, or a project file
    /// changed externally.
    /// </summary>
    public string? LastNotice => _lastNotice;

    /// <summary>
    /// Raised when the panel's inputs change — a pass finished, a proposal was decided.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Runs one Dreaming pass over the open project: gathers the evidence, reflects and analyzes per
    /// test, persists the proposals. A no-op while one is
    /// already running, or while pending proposals await review — a pending set gets reviewed first;
    /// the trigger calls this when the app settles too.
    /// </summary>
    public async Task AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        if (_passPhase == DreamingState.Analyzing)
        {
            // Only this process's own pass is checked here. A pass running in another process is
            // caught by the lock below.
            return;                 // one at a time
        }

        // A pending set gets reviewed before a new pass.
        if (HasPendingReview)
        {
            return;
        }

        if (!CanDream() || _projects.Current is not { } project)
        {
            return;
        }

        // Recount also syncs the activation floor, so a pass right after a switch-on sees only
        // runs newer than the floor that was just set.
        Recount(); // the panel's "N new runs" must reflect the inputs this pass works on
        if (!Readiness.IsReady)
        {
            return;             // threshold — re-fires at the next trigger
        }

        // take-or-refuse: one pass per project — another process owns the project's dreaming right now;
        // a refusal is a notice, not a wait, so a pass triggered as a side effect
        // of a run's completion never stalls the app on another process's pass.
        IDisposable? pass = TryTakePass(project.FullPath);
        try
        {
            // A null lock means another process holds it. An unwritable filesystem yields NoLock
            // instead, so the pass proceeds as if uncontended.
            if (pass is null)
            {
                _lastNotice = OtherPassNotice;
                RaiseChanged();
                return;
            }

            // The flag stops PassRunsElsewhere from probing the lock this process already holds
            // and reading that as another process's pass.
            _holdsPass = true;
            try
            {
                await RunPassAsync(project, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _holdsPass = false;
            }
        }
        finally
        {
            pass?.Dispose();
        }
    }

    private async Task RunPassAsync(Project project, CancellationToken cancellationToken)
    {
        _lastError = null;
        _sessionProjectPath = project.FullPath;
        _passPhase = DreamingState.Analyzing;
        RaiseChanged();

        try
        {
            string testsRoot = Path.Combine(project.FullPath, project.TestsPath.Replace('/', Path.DirectorySeparatorChar));

            // Runs collect over the project ROOT, not the active root («collection names
            // its scope»): analysis looks at what the suite did, in any root.
            List<RunStats> allRuns = RunHistory.Collect(project.FullPath);
            List<WorkItem> work = GatherWork(allRuns, testsRoot, project.FullPath);
            // Empty work can happen even when Readiness passed, for example when no qualifying run
            // has a row left after the watermark check.
            if (work.Count == 0)
            {
                // Nothing is committed, so no watermark moves. Runs that were ready stay counted
                // for the next trigger.
                EndSession();                   // nothing to reflect on — try at the next trigger
                return;
            }

            // Each target's edit history, read before the pass on purpose: every analysis of the pass
            // is staged against the same state. A prior edit's effect is a LATER check,
            // never the next run seconds later.
            List<DreamEditHistoryEntry> history = [.. _store.History];
            DreamSessionSummary session;
            string? owner;

            {
                IVlmProvider provider = await _providerFactory(cancellationToken).ConfigureAwait(false);
                PassResults results = new();
                Stopwatch stopwatch = Stopwatch.StartNew();
                for (int i = 0; i < work.Count; i++)
                {
                    WorkItem item = work[i];
                    _progress = new DreamProgress(
                        "Analyzing",
                        item.Test,
                        (int)(PercentScale * i / work.Count),
                        EstimateRemaining(stopwatch.Elapsed, i, work.Count));
                    RaiseChanged();             // tests don't finish in seconds — show the hands
                    await AnalyzeItemAsync(item, allRuns, history, provider, results, cancellationToken).ConfigureAwait(false);
                }

                // Consolidation: the assembled proposals go whole to one call that
                // merges overlapping suggestions across tests and discards ones a sibling already covers.
                await ConsolidateAsync(work, provider, results, cancellationToken).ConfigureAwait(false);

                int runsAnalyzed = work.Sum(w => w.Evidence.Count);
                session = new DreamSessionSummary(
                    await _meter.PriceAsync(provider).ConfigureAwait(false),
                    runsAnalyzed,
                    results.Produced.Count);
                _progress = null;
                _passPhase = DreamingState.Idle;
                // Idle and the session path are cleared before the commit awaits. A commit failure
                // then lands in the catch with the phase set back to Failed, but the session path
                // stays null.
                owner = _sessionProjectPath;
                _sessionProjectPath = null;
                // Results commit to the project the pass started in, even if the open project has
                // changed since.
                await _store.CommitPassAsync(owner, new DreamPassResults(
                    results.AnalyzedWatermarks, results.ProposedWatermarks,
                    results.FreshObservations, results.Produced, results.Advisories, session),
                    cancellationToken).ConfigureAwait(false);
                RaiseChanged();
            }
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            _progress = null;
            _lastError = exception.Message;
            _passPhase = DreamingState.Failed;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Leaves a pass without persisting anything — the watermark's advance is the no-reprocessing
    /// guarantee, which must land exactly when a pass's results land.
    /// </summary>
    private void EndSession()
    {
        _progress = null;
        _passPhase = DreamingState.Idle;
        _sessionProjectPath = null;
        RaiseChanged();
    }

    /// <summary>
    /// The panel's per-card choices: item id → true accept / false decline; an
    /// absent id is undecided. Persisted with the store.
    /// </summary>
    public IReadOnlyDictionary<string, bool> StagedDecisions => _store.StagedDecisions;

    /// <summary>
    /// Holds a decision for the panel's "Apply accepted" — persisted in <c>dreaming.json</c>, so a
    /// restart keeps the staged choices; null clears it (undecided).
    /// </summary>
    public async Task StageAsync(string itemId, bool? decision)
    {
        // An advisory carries the same accept/decline choice (dismiss means don't show it again).
        if (!IsPending(itemId))
        {
            return;
        }

        if (decision is { } value)
        {
            // Choices for items that are not pending are ignored, so no stale id gets into the
            // persisted map.
            _store.StagedDecisions[itemId] = value;
        }
        else
        {
            _store.StagedDecisions.Remove(itemId);
        }

        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stages every pending proposal the same way — the panel's "accept/decline all".
    /// </summary>
    public async Task StageAllProposalsAsync(bool decision)
    {
        foreach (DreamProposal proposal in _store.Pending)
        {
            _store.StagedDecisions[proposal.Id] = decision;
        }

        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Clears every pending proposal's staged choice — the panel's "Reset selection".
    /// Persisted when anything was cleared, same as the stage actions it resets.
    /// </summary>
    public async Task ResetStagedProposalsAsync()
    {
        // Count is used, not Any, so every pending id's staged choice is removed. Staged advisory
        // choices are left as they are.
        bool changed = _store.Pending.Count(p => _store.StagedDecisions.Remove(p.Id)) > 0;
        if (changed)
        {
            await SaveAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies every staged choice in one batch — accepting writes the edits, declining discards them;
    /// undecided items stay pending. Returns when all are resolved.
    /// </summary>
    public async Task ApplyStagedAsync()
    {
        // Lock → reload → resolve: a concurrent pass committing its results
        // while the user acts must neither revert the decisions nor be silently stolen by them.
        using IDisposable held = await _store.HoldAsync().ConfigureAwait(false);
        _store.RefreshIfChanged();
        // The decided set is copied first, because resolving removes entries from StagedDecisions
        // during the loop.
        List<KeyValuePair<string, bool>> decided = [.. _store.StagedDecisions];
        foreach ((string id, bool accept) in decided)
        {
            if (!await DecideHeldAsync(id, accept).ConfigureAwait(false))
            {
                // An item that is no longer pending had its choice dropped here. A resolved item's
                // choice is removed by its own resolve path.
                _store.StagedDecisions.Remove(id);
            }
        }
    }

    /// <summary>
    /// The single judgment path — a test run's judgment and the panel's decision decide an item by the
    /// same flow: lock → reload (mtime check) → resolve-or-skip → write → release, with the
    /// lookup INSIDE the lock — deciding an item another process already decided is a no-op returning
    /// false, never a second resolution.
    /// </summary>
    public async Task<bool> DecideAsync(string id, bool accept)
    {
        using IDisposable held = await _store.HoldAsync().ConfigureAwait(false);
        _store.RefreshIfChanged();
        return await DecideHeldAsync(id, accept).ConfigureAwait(false);
    }

    /// <summary>
    /// The panel's listing, read under the lock (mtime-checked): a card decided by another process
    /// vanishes at the next refresh instead of lingering as a stale judgement surface (the
    /// pending queue is a shared set).
    /// </summary>
    public async Task<(IReadOnlyList<DreamProposal> Proposals, IReadOnlyList<DreamAdvisory> Advisories)> SnapshotAsync()
    {
        using IDisposable held = await _store.HoldAsync().ConfigureAwait(false);
        _store.RefreshIfChanged();
        return ([.. _store.Pending], [.. _store.PendingAdvisories]); // detaches: copies, not wraps
    }

    /// <summary>
    /// Resolves one pending item WITHOUT taking the store lock — the caller holds it
    /// (<see cref="ApplyStagedAsync"/> holds across the whole batch so other processes' passes
    /// block); false when the item is no longer pending (decided elsewhere meanwhile).
    /// </summary>
    private async Task<bool> DecideHeldAsync(string id, bool accept)
    {
        // An advisory resolves the same way whether accepted or declined; the accept flag is
        // ignored for it.
        if (_store.PendingAdvisories.Any(a => a.Id == id))
        {
            await ResolveAdvisoryAsync(id).ConfigureAwait(false);
            return true;
        }

        if (_store.Pending.All(p => p.Id != id))
        {
            return false;           // no longer pending — fine, it was decided somewhere
        }

        await ResolveAsync(id, accept).ConfigureAwait(false);
        return true;
    }

    private bool IsPending(string itemId) =>
        _store.Pending.Any(p => p.Id == itemId) || _store.PendingAdvisories.Any(a => a.Id == itemId);

    /// <summary>
    /// Accepts one proposal through <see cref="DecideAsync"/>.
    /// </summary>
    public Task AcceptAsync(string proposalId) => DecideAsync(proposalId, accept: true);

    /// <summary>
    /// Declines one proposal through <see cref="DecideAsync"/>, as <see cref="AcceptAsync"/>.
    /// </summary>
    public Task RejectAsync(string proposalId) => DecideAsync(proposalId, accept: false);

    internal const string OtherPassNotice =
        "Another BridaVan process is running a Dreaming pass of this project. " +
        "It shows its proposals here when it ends.";

    /// <summary>
    /// Applies or dismisses one pending proposal — called within <see cref="DecideAsync"/>'s
    /// lock-reload-resolve flow. Apply patches the target file on disk;
    /// dismissing just drops it. The applied edit joins the target's history — the accumulating
    /// record later analysis learns from. A pending revert (a self-correction) retires its
    /// history entry too.
    /// </summary>
    private async Task ResolveAsync(string proposalId, bool apply)
    {
        DreamProposal? proposal = _store.Pending.FirstOrDefault(p => p.Id == proposalId);
        if (proposal is null)
        {
            return;
        }

        // Own the panel's notice: apply outcomes read on the next refresh,
        // declines and reverts leave none.
        _lastNotice = null;
        if (apply)
        {
            // A proposal against a target removed since the pass ran cannot be applied — skip it
            // and tell the panel, rather than writing a stray file.
            if (await ApplyEditAsync(proposal).ConfigureAwait(false))
            {
                // Reverts add no history entry. The entry they retire is dismissed below.
                if (!proposal.IsRevert)
                {
                    // The test's pass rate over the exact runs the proposal was drawn from — the
                    // baseline the later retrospective measures the effect against. Reverts
                    // record none.
                    (int baselinePassed, int baselineTotal) = Baseline(proposal);
                    _store.History.Add(new DreamEditHistoryEntry(
                        TargetFile: proposal.TargetFile,
                        Target: proposal.Target,
                        Kind: proposal.Kind,
                        Before: proposal.Before,
                        After: proposal.After,
                        SourceTest: proposal.SourceTest,
                        AppliedForRun: proposal.SourceRuns.Count > 0 ? proposal.SourceRuns[^1] : "")
                    {
                        AppliedAtUtc = DateTimeOffset.UtcNow,
                        BaselinePassed = baselinePassed,
                        BaselineTotal = baselineTotal,
                    });
                }
            }
            else
            {
                _lastNotice = $"Skipped “{Path.GetFileName(proposal.TargetFile)}” — it no longer exists " +
                    "(deleted since the proposal was made).";
            }
        }

        // This runs whether the revert was accepted, declined, or skipped, so the reverted entry
        // is dismissed either way and no later pass proposes the same revert again.
        if (proposal.RevertsEntryId is { } entryId)
        {
            DismissHistory(entryId);
        }

        _store.Pending.RemoveAll(p => p.Id == proposalId);
        _store.StagedDecisions.Remove(proposalId);
        // Removing this proposal may leave its test with no pending item, which lets that test's
        // held watermark advance now.
        AdvanceResolvedWatermarks();
        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one proposal into its target file through the project file store: a missing file is
    /// created unless the proposal must find it there; an existing file is edited in place.
    /// False when the target cannot be written.
    /// </summary>
    private async Task<bool> ApplyEditAsync(DreamProposal proposal)
    {
        string path = proposal.TargetFile;
        if (_projects.Current is not { } project)
        {
            return false;
        }

        // Only role files may be created fresh. A missing test, procedure or edit target makes
        // this an unapplied proposal, which the caller reports as skipped.
        if (!File.Exists(path) && MustAlreadyExist(proposal))
        {
            return false;
        }

        ProjectRoot root = ProjectRoot.Of(project.FullPath);
        string relative = Path.GetRelativePath(root.Path, path);
        if (!File.Exists(path))
        {
            // A freshly created file gets the new text plus a trailing newline. The null revision
            // means there is no prior read to check against.
            await ProjectFileStore.WriteAsync(root, relative, proposal.After + "\n", null).ConfigureAwait(false);
            return true;
        }

        ProjectDocument document = await ProjectFileStore.ReadAsync(root, relative).ConfigureAwait(false);
        // The write carries the revision that was just read, so a change on disk between this read
        // and the write is refused. SaveAsync reports that refusal as ChangedSinceRead.
        await ProjectFileStore.WriteAsync(root, relative, Edited(document.Text, proposal), document.Revision).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// An edit, a procedure, or the test itself needs its file on disk — only the role files may be
    /// created fresh.
    /// </summary>
    private static bool MustAlreadyExist(DreamProposal proposal) =>
        proposal.Kind == EditKind.Refine || proposal.Target is ProposalTarget.Procedure or ProposalTarget.TestDefinition;

    /// <summary>
    /// The file's content with the proposal applied: an edit replaces the first occurrence of its
    /// quoted text; otherwise the new text is appended on its own line.
    /// </summary>
    private static string Edited(string content, DreamProposal proposal)
    {
        // An edit with an empty or missing Before, or whose Before is not found in the content,
        // falls through to the append below, not to a failure.
        if (proposal.Kind == EditKind.Refine && proposal.Before is { Length: > 0 } before)
        {
            int index = content.IndexOf(before, StringComparison.Ordinal);
            if (index >= 0)
            {
                // Only the first ordinal occurrence is replaced; any later copies of the same text
                // stay as they are.
                return content.Remove(index, before.Length).Insert(index, proposal.After);
            }
        }

        // A separator is added only when the existing content does not already end its last line,
        // so appended text always starts on a line of its own. Empty content gets none.
        string separator = content.Length == 0 || content.EndsWith('\n') ? "" : "\n";
        return content + separator + proposal.After + "\n";
    }

    /// <summary>
    /// Acknowledges a pending advisory (<c>accept</c>) — the same resolution as dismissing it.
    /// </summary>
    public Task AcknowledgeAdvisoryAsync(string advisoryId) => DecideAsync(advisoryId, accept: true);

    /// <summary>
    /// Dismisses a pending advisory (<c>reject</c>), as <see cref="AcknowledgeAdvisoryAsync"/>.
    /// </summary>
    public Task DismissAdvisoryAsync(string advisoryId) => DecideAsync(advisoryId, accept: false);

    private async Task ResolveAdvisoryAsync(string advisoryId)
    {
        // Removes the decided card; the watermark advance checks for still-pending siblings on the
        // same test itself.
        if (_store.PendingAdvisories.All(a => a.Id != advisoryId))
        {
            return;
        }

        _store.PendingAdvisories.RemoveAll(a => a.Id == advisoryId);
        _store.StagedDecisions.Remove(advisoryId);
        AdvanceResolvedWatermarks();
        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The single-owner rule for watermarks: a test is analyzed only when NO pending item of any
    /// kind still represents it — the destination of the analysis results held for a later decision.
    /// </summary>
    private void AdvanceResolvedWatermarks()
    {
        // ToList snapshots the keys first, because the loop removes entries from
        // PendingWatermarks.
        foreach (string test in _store.PendingWatermarks.Keys
            .Where(test =>
                !_store.Pending.Any(p => p.Covers(test)) &&
                !_store.PendingAdvisories.Any(a => a.Covers(test)))
            .ToList())
        {
            // The observations are dropped together with the advance: they were held only until
            // the test had no pending item left.
            _store.Watermarks[test] = _store.PendingWatermarks[test];
            _store.PendingWatermarks.Remove(test);
            _store.Observations.Remove(test);
        }
    }

    /// <summary>
    /// A test's pass count over the exact runs a proposal was drawn from — the baseline the
    /// later retrospective compares outcomes against: read from the reports on disk,
    /// so it records what the agent actually saw.
    /// </summary>
    private (int Passed, int Total) Baseline(DreamProposal proposal)
    {
        if (_projects.Current is not { } project || proposal.SourceRuns.Count == 0)
        {
            return (0, 0);
        }

        List<string> results = RunHistory.Collect(project.FullPath)
            .Where(r => proposal.SourceRuns.Contains(r.Folder))
            .SelectMany(r => r.Rows.Where(row => row.Name == proposal.SourceTest).Select(row => row.Status))
            .ToList();

        return (results.Count(IsPassing), results.Count);
    }

    private void DismissHistory(string entryId)
    {
        int index = _store.History.FindIndex(h => h.Id == entryId);
        if (index >= 0)
        {
            _store.History[index] = _store.History[index] with { Dismissed = true };
        }
    }

    /// <summary>
    /// Linear extrapolation from the tests done so far — none until there is a sample.
    /// </summary>
    private static TimeSpan? EstimateRemaining(TimeSpan elapsed, int done, int total)
    {
        // Null before the first test finishes (no sample yet) and at or beyond the end (nothing is
        // left).
        if (done <= 0 || done >= total)
        {
            return null;
        }

        // Linear extrapolation. For example, 30 s elapsed over 3 of 10 tests gives 30 / 3 × 7 = 70
        // s remaining.
        return elapsed / done * (total - done);
    }

    /// <summary>
    /// Reflects then analyzes one test, staging results into <paramref name="results"/> — consolidation
    /// runs once over the pass's whole accumulation.
    /// </summary>
    private async Task AnalyzeItemAsync(
        WorkItem item,
        IReadOnlyList<RunStats> allRuns,
        List<DreamEditHistoryEntry> history,
        IVlmProvider provider,
        PassResults results,
        CancellationToken cancellationToken)
    {
        List<Observation> observations = [];
        foreach (DreamRunEvidence evidence in item.Evidence)
        {
            RunReflection reflection = await _reflector.ReflectAsync(item.Test, evidence, provider, cancellationToken).ConfigureAwait(false);
            observations.AddRange(reflection.Observations);
        }

        // Held pending the decision — persisted with the pass's results (DreamPassResults).
        results.FreshObservations[item.Test] = observations;

        (List<DreamPriorEdit> prior, List<DreamProposal> reverts) = Retrospective(item, allRuns, history);

        DreamAnalysisInput input = new(item.Test, item.TestFile, item.Targets, observations, item.Evidence.Count, prior);
        DreamAnalysisResult result = await _analyzer.AnalyzeAsync(input, provider, cancellationToken).ConfigureAwait(false);

        List<DreamProposal> produced = [.. result.Proposals, .. reverts];
        // Reverts count as produced, so a test whose only output is a revert still holds its
        // watermark until that revert is decided.
        if (produced.Count == 0 && result.Advisories.Count == 0)
        {
            // No judgment to surface — the watermark advances when the pass persists: no call
            // reprocesses these runs (the activation rule).
            results.AnalyzedWatermarks[item.Test] = item.NewestFolder;
            return;
        }

        results.Produced.AddRange(produced);
        results.Advisories.AddRange(result.Advisories);

        // The watermark waits with the results — it advances once no pending item of the test
        // remains (AdvanceResolvedWatermarks), or on consolidation's discards.
        results.ProposedWatermarks[item.Test] = item.NewestFolder;
    }

    /// <summary>
    /// Consolidation: the assembled proposals go whole to one model call that
    /// merges overlapping suggestions across tests and discards ones a sibling already covers.
    /// A test left with no proposal and no advisory is analyzed.
    /// </summary>
    private async Task ConsolidateAsync(
        List<WorkItem> work, IVlmProvider provider, PassResults results, CancellationToken cancellationToken)
    {
        if (!DreamConsolidator.IsNeeded(results.Produced, results.Advisories))
        {
            return; // its one model call costs real money.
        }

        _progress = new DreamProgress("Consolidating", "Merging overlapping suggestions", Percent: null, Eta: null);
        RaiseChanged(); // the closing stretch must not read as a stuck "Analyzing"

        // Each distinct target file's CURRENT on-disk content — the merges rewrite against it.
        Dictionary<string, string> originals = results.Produced.Select(p => p.TargetFile).Distinct(StringComparer.Ordinal)
            .ToDictionary(f => f, ReadOrEmpty, StringComparer.Ordinal);

        // Each test's run folders — the grounding of its proposals.
        Dictionary<string, IReadOnlyList<string>> groundings = work.ToDictionary(
            w => w.Test,
            w => (IReadOnlyList<string>)w.Evidence.Select(e => e.RunFolder).ToList(),
            StringComparer.Ordinal);

        DreamAnalysisResult merged = await _consolidator.ConsolidateAsync(
            new DreamConsolidationInput(results.Produced, results.Advisories, originals, groundings),
            provider,
            cancellationToken).ConfigureAwait(false);

        results.Produced.Clear();
        results.Produced.AddRange(merged.Proposals);
        results.Advisories.Clear();
        results.Advisories.AddRange(merged.Advisories);

        // A test's analysis is resolved exactly when consolidation discarded ALL of its proposals and
        // raised NO advisory — a residual item keeps its results pending for a later decision.
        foreach ((string test, string newest) in results.ProposedWatermarks.ToList())
        {
            // Only tests that consolidation left with no proposal and no advisory move to
            // analyzed. A test that still has a merged item keeps its watermark pending.
            if (!results.Produced.Any(p => p.Covers(test)) && !results.Advisories.Any(a => a.Covers(test)))
            {
                results.ProposedWatermarks.Remove(test);
                results.AnalyzedWatermarks[test] = newest;
            }
        }
    }

    /// <summary>
    /// Evaluates one test's edit history against the runs since each edit and builds any
    /// self-corrections — every non-dismissed entry is measured each pass.
    /// </summary>
    private static (List<DreamPriorEdit> Prior, List<DreamProposal> Reverts) Retrospective(
        WorkItem item, IReadOnlyList<RunStats> allRuns, List<DreamEditHistoryEntry> history)
    {
        List<DreamPriorEdit> prior = [];
        List<DreamProposal> reverts = [];
        foreach (DreamEditHistoryEntry entry in HistoryFor(history, item.Test, item.Targets))
        {
            if (entry.Dismissed)
            {
                continue;                           // removed from consideration
            }

            EditOutcome outcome = ComputeOutcome(entry, allRuns);
            prior.Add(new DreamPriorEdit(
                entry.TargetFile, entry.Target, entry.Kind, entry.Before, entry.After, outcome));
            if (outcome == EditOutcome.Hurt)
            {
                reverts.Add(BuildRevert(entry, item.Test));
            }
        }

        return (prior, reverts);
    }

    /// <summary>
    /// A pending revert patching the earlier edit back out: the edit's result is replaced by
    /// what it replaced — or removed, for a creation.
    /// </summary>
    private static DreamProposal BuildRevert(DreamEditHistoryEntry entry, string test)
    {
        bool creation = entry.Kind == EditKind.Append;
        return new DreamProposal(
            entry.Target,
            entry.TargetFile,
            EditKind.Refine,
            Before: entry.After,
            After: creation ? "" : entry.Before
                ?? throw new InvalidOperationException("A refine edit records what it replaced."),
            Rationale: "A later check suggests this earlier change didn't help — reverting it.",
            SourceTest: test,
            SourceRuns: [])
        {
            IsRevert = true,
            RevertsEntryId = entry.Id,
        };
    }

    /// <summary>
    /// The history entries relevant to this test: those it produced itself plus those on any target
    /// it can edit (shared-target entries from other tests' analyses included).
    /// </summary>
    private static IEnumerable<DreamEditHistoryEntry> HistoryFor(
        IReadOnlyList<DreamEditHistoryEntry> history, string test, IReadOnlyList<DreamEditableTarget> targets)
    {
        // Paths are matched case-insensitively here, while the rest of the class compares
        // ordinally.
        HashSet<string> targetPaths = targets.Select(t => t.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tests sharing a role file therefore all measure, and may all propose reverting, the same
        // entry.
        return history.Where(h => h.SourceTest == test || targetPaths.Contains(h.TargetFile));
    }

    /// <summary>
    /// An edit's outcome — the source test's statuses over the runs after the edit, weighed against
    /// its baseline, with a change of the target since the edit flagged. The judgment is
    /// <see cref="DreamOutcome.Decide"/>'s.
    /// </summary>
    private static EditOutcome ComputeOutcome(DreamEditHistoryEntry entry, IReadOnlyList<RunStats> allRuns)
    {
        List<string> statuses =
        [
            .. allRuns
                .Where(r => string.CompareOrdinal(r.Folder, entry.AppliedForRun) > 0)
                .SelectMany(r => r.Rows.Where(row => row.Name == entry.SourceTest).Select(row => row.Status)),
        ];

        // A target change only matters once there are runs to judge; with no statuses yet, the
        // change flag stays false whatever the file's write time.
        bool changed = statuses.Count > 0 && ChangedSince(entry.TargetFile, entry.AppliedAtUtc);
        return DreamOutcome.Decide(entry.BaselinePassed, entry.BaselineTotal, statuses, changed);
    }

    private static bool IsPassing(string status) => TestResultStatus.IsPassing(status);

    /// <summary>
    /// Builds every editable target of one test from the open project's files (tool vocabulary:
    /// rules / ui / setup / teardown / the test itself / procedures), with any target
    /// changed since <paramref name="newestRunUtc"/> flagged.
    /// </summary>
    private static List<DreamEditableTarget> BuildTargets(
        string test, string testFile, string testsRoot,
        IReadOnlyList<(string Name, string Path)> procedures, DateTimeOffset newestRunUtc)
    {
        List<DreamEditableTarget> targets = [];
        foreach ((ProposalTarget role, string folder) in FolderSpecials)
        {
            // Resolved exactly as the tests folder requires.
            string path = DreamEditTargets.ResolveSpecial(testFile, testsRoot, folder);
            targets.Add(new DreamEditableTarget(role, folder, path, ReadOrEmpty(path), ChangedSince(path, newestRunUtc)));
        }

        targets.Add(new DreamEditableTarget(ProposalTarget.TestDefinition, test, testFile, ReadOrEmpty(testFile), ChangedSince(testFile, newestRunUtc)));
        foreach ((string name, string path) in procedures)
        {
            targets.Add(new DreamEditableTarget(ProposalTarget.Procedure, name, path, ReadOrEmpty(path), ChangedSince(path, newestRunUtc)));
        }

        return targets;
    }

    /// <summary>
    /// A run's reference time: its folder's last write time. Unreadable means unknowable — the
    /// maximum, after which no target counts as changed.
    /// </summary>
    private static DateTimeOffset RunReferenceTimeUtc(string runFullPath)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(runFullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // MaxValue makes every later ChangedSince comparison false.
            return DateTimeOffset.MaxValue;
        }
    }

    private static bool ChangedSince(string path, DateTimeOffset cutoffUtc)
    {
        try
        {
            return File.Exists(path) && File.GetLastWriteTimeUtc(path) > cutoffUtc;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;                           // a vanished or locked file is not "changed"
        }
    }

    /// <summary>
    /// The procedures under the project's <c>procedures</c> folder. Name format matches the UI
    /// (file name without extension).
    /// </summary>
    private static List<(string Name, string Path)> CollectProcedures(string projectRoot)
    {
        string dir = Path.Combine(projectRoot, "procedures");
        if (!Directory.Exists(dir))
        {
            return [];
        }

        // Ordinal order keeps the procedure list stable across passes.
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => TestTree.TestExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (Path.GetFileNameWithoutExtension(f), f))
            .ToList();
    }

    private static string ReadOrEmpty(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "";                              // a transient read failure shows as content-less, not fatal
        }
    }

    /// <summary>
    /// Groups the unanalyzed tests of the ready runs into work items — each with its file, its
    /// editable targets, and its evidence per run (status, transcript, issues).
    /// </summary>
    private List<WorkItem> GatherWork(IReadOnlyList<RunStats> runs, string testsRoot, string projectRoot)
    {
        List<string> testFiles = Directory.Exists(testsRoot) ? TestTree.CollectAllTestFiles(testsRoot) : [];
        Dictionary<string, string> fileByName = new(StringComparer.Ordinal);
        foreach (string file in testFiles)
        {
            // Keys are sanitized names. When two files sanitize to the same name, the last one
            // enumerated wins.
            fileByName[TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(file))] = file;
        }

        List<(string Name, string Path)> procedures = CollectProcedures(projectRoot);

        Dictionary<string, List<(RunStats Run, RunTestRow Row)>> byTest = new(StringComparer.Ordinal);
        foreach (RunStats run in runs)
        {
            // An unfinished run's summary still carries the PREVIOUS snapshot (bridge contract) — its
            // rows must not trigger a pass under the fresh folder name.
            if (!IsReadyForAnalysis(run))
            {
                continue;
            }

            foreach (RunTestRow row in run.Rows.Where(row => IsUnanalyzed(row.Name, run.Folder)))
            {
                if (!byTest.TryGetValue(row.Name, out List<(RunStats Run, RunTestRow Row)>? tests))
                {
                    byTest[row.Name] = tests = [];
                }

                tests.Add((run, row));
            }
        }

        return
        [
            .. byTest.Select(kv =>
            {
                (string test, List<(RunStats Run, RunTestRow Row)> hits) = kv;
                List<DreamRunEvidence> evidence =
                [
                    .. hits.Select(e => new DreamRunEvidence(
                        e.Run.Folder,
                        e.Row.Status,
                        LoadTranscript(e.Run.FullPath),
                        LoadIssues(e.Run.FullPath, test))),
                ];

                // This uses ordinal folder order, the same order the watermarks are compared in.
                string newest = hits.Select(e => e.Run.Folder).OrderBy(f => f, StringComparer.Ordinal).Last();

                // The newest hit's folder write time — the cut-off after which a target counts as
                // changed since the evidence.
                DateTimeOffset newestRunUtc = hits.Max(e => RunReferenceTimeUtc(e.Run.FullPath));

                string file = fileByName.TryGetValue(TestTree.SanitizeFilename(test), out string? known)
                    ? known : Path.Combine(testsRoot, $"{test}.md");
                List<DreamEditableTarget> targets = BuildTargets(test, file, testsRoot, procedures, newestRunUtc);
                return new WorkItem(test, file, targets, evidence, newest);
            }),
        ];
    }

    /// <summary>
    /// A test's issues.md from a run (optional per test, present only if the agent wrote it),
    /// null when absent or unreadable.
    /// </summary>
    private static string? LoadIssues(string runFolder, string test)
    {
        string path = Path.Combine(runFolder, TestTree.SanitizeFilename(test), "issues.md");
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A run's parsed conversation file (a flat array of messages): one
    /// <c>[role] text</c> line per message. Empty when absent or unreadable.
    /// </summary>
    private static string LoadTranscript(string runFolder)
    {
        string path = Path.Combine(runFolder, "conversation.json");
        if (!File.Exists(path))
        {
            return "";
        }

        try
        {
            // Both a null document and a failed parse yield an empty transcript rather than an
            // error.
            List<ChatMessage>? messages = System.Text.Json.JsonSerializer.Deserialize<List<ChatMessage>>(File.ReadAllText(path));
            return messages is null
                ? ""
                : string.Join('\n', messages.Select(m => $"[{m.Role}] {m.AsText()}"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return "";                              // mid-write right now
        }
    }

    /// <summary>
    /// Eligible: a test from a run after the activation floor, and not yet analyzed — a
    /// recorded watermark covers a test for every run folder at or below it.
    /// </summary>
    private bool IsUnanalyzed(string test, string runFolder)
    {
        if (!IsAfterActivation(runFolder))
        {
            return false;
        }

        // Watermarks are run folder names compared ordinally, so the order of folder names is the
        // order of runs. A run folder sorting above the watermark is new; one equal to it or below
        // it is already covered.
        return !_store.Watermarks.TryGetValue(test, out string? watermark) || string.CompareOrdinal(runFolder, watermark) > 0;
    }

    private bool IsAfterActivation(string runFolder) =>
        string.CompareOrdinal(runFolder, _store.ActivationFloor ?? "") > 0;

    private bool HasUnanalyzedTest(RunStats run) =>
        run.Rows.Any(row => IsUnanalyzed(row.Name, run.Folder));

    /// <summary>
    /// A run feeds analysis only after its end wrote the summary report and while it
    /// still carries an unanalyzed test.
    /// </summary>
    private bool IsReadyForAnalysis(RunStats run) =>
        run.FromSummaryReport && HasUnanalyzedTest(run);

    /// <summary>
    /// Keeps the activation floor in step with the switch — the floor lives in the
    /// per-user descriptor.
    /// </summary>
    private void SyncActivationFloor()
    {
        // Without a loaded descriptor there's nothing to sync or save against.
        if (!IsLoadedForOpenProject())
        {
            return;
        }

        if (CanDream())
        {
            // The floor is set only once per enabled period. An empty project records an empty
            // floor, which admits every later run.
            if (_store.ActivationFloor is null)
            {
                // First enabled recount: existing runs predate consent — the floor
                // lands on the newest one, and the first pass sees only runs after it.
                _store.ActivationFloor = NewestRunFolder();
                // This is fire-and-forget: the recount goes on without waiting for the save.
                _ = SaveAsync();
            }
        }
        else if (!_config.Enabled && _store.ActivationFloor is not null)
        {
            // Switched off: the floor is cleared, so a later switch-on starts from its own newest run.
            _store.ActivationFloor = null;
            _ = SaveAsync();
        }
    }

    private string NewestRunFolder()
    {
        if (_projects.Current is not { } project)
        {
            return "";
        }

        return RunHistory.Collect(project.FullPath)
            .Select(r => r.Folder)
            .OrderBy(f => f, StringComparer.Ordinal)
            .LastOrDefault() ?? "";
    }

    private void OnRunCompleted() => Recount();

    /// <summary>
    /// The store's durable set changed — e.g. a decision by another process:
    /// the panel must follow, else the badge stays while its card is gone.
    /// </summary>
    private void OnStoreChanged() => Recount();

    private void OnConfigChanged() => Recount();

    private void OnProjectChanged()
    {
        // A NEW project resets the per-project notice — else the panel would show it in the next
        // project. A reopen of the same instance is not news.
        if (!ReferenceEquals(_lastProject, _projects.Current))
        {
            _lastProject = _projects.Current;
            _lastNotice = null;
        }

        // A different project recounts everything: different watermarks, different runs.
        Recount();
    }

    private void Recount()
    {
        SyncActivationFloor();
        List<RunStats> runs = CollectRunsIfDreaming();
        RunsToAnalyze = runs.Count(IsReadyForAnalysis);
        // Readiness is rebuilt from the count every time, so it never runs ahead of RunsToAnalyze.
        Readiness = new DreamingReadiness(RunsToAnalyze);
        RaiseChanged();
    }

    /// <summary>
    /// Collects run history for the open project only when Dreaming can proceed — nothing for a
    /// disabled switch or a descriptor that isn't the open project's.
    /// </summary>
    private List<RunStats> CollectRunsIfDreaming() =>
        CanDream() && _projects.Current is { } project
            ? RunHistory.Collect(project.FullPath)
            : [];

    private bool CanDream() => _config.Enabled && IsLoadedForOpenProject();

    /// <summary>
    /// The per-user settings and the store are both loaded for the open project.
    /// </summary>
    private bool IsLoadedForOpenProject() => _config.EnabledIsCurrent && _store.IsLoadedForOpenProject;

    /// <summary>
    /// Persists the store when it can (<see cref="DreamingStore.CanPersist"/>). A file changed since
    /// it was read is reported into the panel notice instead of thrown.
    /// </summary>
    private async Task SaveAsync()
    {
        // When the store cannot persist, decisions remain only in memory.
        if (!_store.CanPersist)
        {
            return;
        }

        try
        {
            // Only a changed-since-read refusal becomes a notice. Other save failures reach the
            // caller.
            await _store.SaveAsync().ConfigureAwait(false);
        }
        catch (ProjectOperationException exception) when (exception.Refusal == ProjectRefusal.ChangedSinceRead)
        {
            _lastNotice = exception.Message;
            RaiseChanged();
        }
    }

    public bool PassRunsElsewhere
    {
        get
        {
            // Without a project (or while our own pass holds the lock) there is no other pass to announce.
            if (_holdsPass || _passPhase == DreamingState.Analyzing || _projects.Current is not { } project)
            {
                return false;
            }

            // Pre-check spares the open (and its directory creation) in the everyday nobody-holds case.
            if (!File.Exists(DreamingStore.PassLockPathIn(project.FullPath)))
            {
                return false;
            }

            using IDisposable? probe = TryTakePass(project.FullPath);
            // The probe is a real acquire. Getting the lock means nobody holds it, and the using
            // releases it at once.
            return probe is null;       // held — released again by the using
        }
    }

    /// <summary>
    /// Take-or-refuse over the project's pass lock: acquire without blocking and keep it for the pass —
    /// or nothing, when another process currently holds it. A filesystem that cannot
    /// create the lock (e.g. a read-only project) behaves as uncontended.
    /// </summary>
    private static IDisposable? TryTakePass(string projectFullPath)
    {
        try
        {
            // The runtime folder must exist for the lock file.
            ProjectRuntimeStorage.EnsureFolder(Path.Combine(projectFullPath, ".bridavan"));
            // The folder name is fixed here and must match where PassLockPathIn puts the lock
            // file.
            return FileLock.TryAcquire(DreamingStore.PassLockPathIn(projectFullPath));
        }
        catch (UnauthorizedAccessException)
        {
            return new NoLock();
        }
    }

    /// <summary>
    /// The no-filesystem stand-in.
    /// </summary>
    private sealed class NoLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    private void RaiseChanged()
    {
        // The activity signal follows the panel's must-do badge: true exactly when
        // State is ResultsReady (pending review) or Idle/Failed with the threshold reached.
        _activity.HasAction = State is DreamingState.ResultsReady ||
            ((State == DreamingState.Idle || State == DreamingState.Failed) && Readiness.IsReady);
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribes from everything the constructor subscribed to.
        _runs.RunFinished -= OnRunCompleted;
        _store.Changed -= OnStoreChanged;
        _config.Changed -= OnConfigChanged;
        _projects.Changed -= OnProjectChanged;
    }

    /// <summary>
    /// One test's inputs: its file, every target it can be proposed against, and its evidence.
    /// </summary>
    private sealed record WorkItem(
        string Test,
        string TestFile,
        IReadOnlyList<DreamEditableTarget> Targets,
        IReadOnlyList<DreamRunEvidence> Evidence,
        string NewestFolder);

    private sealed class PassResults
    {
        public List<DreamProposal> Produced { get; } = [];

        public List<DreamAdvisory> Advisories { get; } = [];

        public Dictionary<string, string> AnalyzedWatermarks { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> ProposedWatermarks { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, List<Observation>> FreshObservations { get; } = new(StringComparer.Ordinal);
    }
}
