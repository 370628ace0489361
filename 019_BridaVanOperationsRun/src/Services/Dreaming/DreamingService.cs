using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Dreaming;

// Editorial work is serial and small; it gets its own plain engine. The provider is
// resolved per pass, never constructed at startup.
public sealed class DreamingService : IDisposable
{
    static readonly (ProposalTarget Target, string Folder)[] FolderSpecials =
    [
        (ProposalTarget.Rules, "rules"),
        (ProposalTarget.Ui, "ui"),
        (ProposalTarget.Setup, "setup"),
        (ProposalTarget.Teardown, "teardown"),
    ];

    readonly ProjectManager _projects;
    readonly DreamingStore _store;
    readonly DreamProviderFactory _providerFactory;
    readonly RunService _runs;
    readonly DreamingSettings _config;
    readonly UsageMeter _meter;
    readonly DreamReflector _reflector = new();
    readonly DreamAnalyzer _analyzer = new();
    readonly DreamConsolidator _consolidator = new();
    readonly DreamingActivitySignal _activity;

    DreamingState _passPhase;

    // Project the running pass is dreaming about — for another project, state, progress and
    // errors stay hidden.
    string? _sessionProjectPath;
    DreamProgress? _progress;
    string? _lastError;
    string? _lastNotice;
    object? _lastProject; // dedupe: the manager also fires for OpenAt and other revisions

    public DreamingService(
        ProjectManager projects,
        DreamingStore store,
        DreamProviderFactory providerFactory,
        RunService runs,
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

        _runs.RunCompleted += OnRunCompleted;
        _store.Changed += OnStoreChanged;
        _config.Changed += OnConfigChanged;
        _projects.Changed += OnProjectChanged;
        _lastProject = _projects.Current;

        // Enabled is stored per project: read it now.
        _config.LoadAsync();
        Recount();
    }

    // ---- State & observables ----

    public DreamingReadiness Readiness { get; private set; } = new(0);

    // What the machine is doing: a running pass, its failure, or — if neither, but choices
    // await — results ready. Dreaming idle never masks proposals.
    public DreamingState State => _passPhase is DreamingState.Analyzing or DreamingState.Failed
                                  && SessionBelongsToCurrentProject
        ? _passPhase
        : HasPendingReview
            ? DreamingState.ResultsReady
            : DreamingState.Idle;

    // The machine outlives project switches; the passive surfaces must not.
    bool SessionBelongsToCurrentProject =>
        _sessionProjectPath == null
        || string.Equals(_projects.Current?.FullPath, _sessionProjectPath, StringComparison.Ordinal);
    public int RunsToAnalyze { get; private set; }

    // Scoped like State: another project's pass shows nothing.
    public DreamProgress? Progress => SessionBelongsToCurrentProject ? _progress : null;
    public IReadOnlyList<DreamProposal> Pending => _store.Pending;
    public IReadOnlyList<DreamAdvisory> PendingAdvisories => _store.PendingAdvisories;

    // A finished pass is a choice, not a result — and its work is only finished once chosen.
    public bool HasPendingReview => _store.Pending.Count > 0 || _store.PendingAdvisories.Count > 0;

    public DreamSessionSummary? LastSession => _store.LastSession;
    public int SessionCount => _store.SessionCount;
    public string? LastError => SessionBelongsToCurrentProject ? _lastError : null;

    // A choice that could not be applied — announced once, then forgotten.
    public string? LastNotice => _lastNotice;

    public event Action? Changed;

    // ---- The pass ----

    public async Task AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        if (_passPhase == DreamingState.Analyzing)
            return;
        // Also prevents watermarks held by waiting proposals from being overwritten by a second
        // commit.
        if (HasPendingReview)
            return; // choose first — never start a pass atop choices already waiting
        if (!CanDream() || _projects.Current is not { } project)
            return;

        Recount();
        if (!Readiness.IsReady)
            return;

        _lastError = null;
        _sessionProjectPath = project.FullPath;
        _passPhase = DreamingState.Analyzing;
        RaiseChanged();

        try
        {
            var testsRoot = Path.Combine(project.FullPath, project.TestsPath.Replace('/', Path.DirectorySeparatorChar));
            var allRuns = RunHistory.Collect(project.FullPath);
            var work = GatherWork(allRuns, testsRoot, project.FullPath);
            if (work.Count == 0)
            {
                EndSession();
                return; // nothing unanalyzed — no session recorded, nothing spent
            }

            // Scoped before the provider round-trip below, which can await for a while.
            var history = _store.History.ToList();
            var provider = await _providerFactory(cancellationToken).ConfigureAwait(false);
            var results = new PassResults();
            var clock = Stopwatch.StartNew();

            for (var i = 0; i < work.Count; i++)
            {
                var item = work[i];
                _progress = new DreamProgress(
                    "Analyzing",
                    item.Test,
                    (int)(PercentScale * i / work.Count),
                    EstimateRemaining(clock.Elapsed, i, work.Count));
                RaiseChanged();

                await AnalyzeItemAsync(item, allRuns, history, provider, results, cancellationToken)
                    .ConfigureAwait(false);
            }

            await ConsolidateAsync(work, provider, results, cancellationToken)
                .ConfigureAwait(false);

            // Counts (test, run) evidence pairs, not distinct run folders: one run holding three
            // unanalyzed tests adds three here.
            int runsAnalyzed = work.Sum(w => w.Evidence.Count);
            var summary = new DreamSessionSummary(
                await _meter.PriceAsync(provider).ConfigureAwait(false),
                runsAnalyzed,
                results.Produced.Count);

            // Clear progress the instant analysis ends.
            _progress = null;
            _passPhase = DreamingState.Idle;
            // The path is captured and the session cleared before the commit awaits, so a project
            // switch during the save cannot make the next surfaces read the finished pass as still
            // running.
            var sessionPath = _sessionProjectPath;
            _sessionProjectPath = null;
            // Everything the pass produced goes to the store in one call; nothing is written
            // earlier, so a failure anywhere above leaves watermarks unmoved and the whole pass is
            // retried.
            await _store.CommitPassAsync(
                sessionPath,
                new DreamPassResults(
                    results.AnalyzedWatermarks,
                    results.ProposedWatermarks,
                    results.FreshObservations,
                    results.Produced,
                    results.Advisories,
                    summary),
                cancellationToken).ConfigureAwait(false);
            RaiseChanged();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) // failed, never advanced: retried whole
        {
            _progress = null;
            _lastError = ex.Message;
            _passPhase = DreamingState.Failed;
            RaiseChanged();
        }
    }

    // Nothing left to analyze for this project — drop the session's identity so no surface
    // keeps calling it some other project's pass.
    void EndSession()
    {
        _progress = null;
        _passPhase = DreamingState.Idle;
        _sessionProjectPath = null;
        RaiseChanged();
    }

    // Mixed-check staging. null = "not checked".
    public IReadOnlyDictionary<string, bool> StagedDecisions => _store.StagedDecisions;

    public async Task StageAsync(string itemId, bool? decision)
    {
        // Ids not in either pending list are ignored, so stale staging from a resolved item is
        // never stored.
        if (!IsPending(itemId))
            return;
        if (decision is { } d)
            _store.StagedDecisions[itemId] = d;
        else
            _store.StagedDecisions.Remove(itemId);
        await SaveAsync().ConfigureAwait(false);
    }

    public async Task StageAllProposalsAsync(bool decision)
    {
        foreach (var p in _store.Pending)
            _store.StagedDecisions[p.Id] = decision;
        await SaveAsync().ConfigureAwait(false);
    }

    // Header checkbox: clear every proposal check without touching advisories.
    public async Task ResetStagedProposalsAsync()
    {
        // Remove returns whether the key existed, so the count is both the removal and the test
        // for whether anything needs saving.
        var cleared = _store.Pending.Count(p => _store.StagedDecisions.Remove(p.Id));
        if (cleared > 0)
            await SaveAsync().ConfigureAwait(false);
    }

    // Advisories carry no file edit — their choice is acknowledgement, not reversibility.
    public async Task ApplyStagedAsync()
    {
        // Copied first, because the resolvers remove entries from StagedDecisions during the loop.
        foreach (var (id, decision) in _store.StagedDecisions.ToList())
        {
            if (_store.PendingAdvisories.Any(a => a.Id == id))
                await ResolveAdvisoryAsync(id).ConfigureAwait(false);
            else
                await ResolveAsync(id, decision).ConfigureAwait(false);
        }
    }

    bool IsPending(string itemId) =>
        _store.Pending.Any(p => p.Id == itemId)
        || _store.PendingAdvisories.Any(a => a.Id == itemId);

    public Task AcceptAsync(string proposalId) => ResolveAsync(proposalId, apply: true);

    public Task RejectAsync(string proposalId) => ResolveAsync(proposalId, apply: false);

    async Task ResolveAsync(string proposalId, bool apply)
    {
        var proposal = _store.Pending.FirstOrDefault(p => p.Id == proposalId);
        if (proposal is null)
            return;

        _lastNotice = null;

        if (apply)
        {
            if (ApplyEdit(proposal))
            {
                // Only applied non-revert edits enter history; a rejected proposal or a skipped
                // missing file records nothing to judge later.
                if (!proposal.IsRevert) // a revert closes a trial — it does not start one
                {
                    // Two numbers, not one verdict: the outcome is judged only after later
                    // results exist.
                    var (baselinePassed, baselineTotal) = Baseline(proposal);
                    _store.History.Add(new DreamEditHistoryEntry(
                        proposal.TargetFile, proposal.Target, proposal.Kind,
                        proposal.Before, proposal.After, proposal.SourceTest,
                        proposal.SourceRuns.LastOrDefault() ?? "")
                    {
                        AppliedAtUtc = DateTimeOffset.UtcNow,
                        BaselinePassed = baselinePassed,
                        BaselineTotal = baselineTotal,
                    });
                }
            }
            else
            {
                _lastNotice = $"Skipped “{Path.GetFileName(proposal.TargetFile)}” — it no longer exists (deleted since the proposal was made).";
            }
        }

        // Runs whether the revert was applied, rejected or skipped, so the history entry is
        // settled either way and the retrospective never proposes undoing it again.
        if (proposal.RevertsEntryId is { } entryId)
            DismissHistory(entryId);

        // The proposal leaves Pending before watermarks advance, so its own test no longer counts
        // as covered by it.
        _store.Pending.RemoveAll(p => p.Id == proposalId);
        _store.StagedDecisions.Remove(proposalId);
        AdvanceResolvedWatermarks();
        await SaveAsync().ConfigureAwait(false);
    }

    public Task AcknowledgeAdvisoryAsync(string advisoryId) => ResolveAdvisoryAsync(advisoryId);

    public Task DismissAdvisoryAsync(string advisoryId) => ResolveAdvisoryAsync(advisoryId);

    async Task ResolveAdvisoryAsync(string advisoryId)
    {
        if (_store.PendingAdvisories.All(a => a.Id != advisoryId))
            return;

        _store.PendingAdvisories.RemoveAll(a => a.Id == advisoryId);
        _store.StagedDecisions.Remove(advisoryId);
        AdvanceResolvedWatermarks();
        await SaveAsync().ConfigureAwait(false);
    }

    // Resolving a proposal may free the watermarks its siblings were holding — otherwise one
    // unresolved proposal would pin every later run of that test forever.
    void AdvanceResolvedWatermarks()
    {
        // The key list is materialized with ToList first, because the loop removes entries from
        // PendingWatermarks and a live enumeration of the dictionary would throw.
        foreach (var test in _store.PendingWatermarks.Keys.Where(test =>
                     !_store.Pending.Any(p => p.Covers(test)) &&
                     !_store.PendingAdvisories.Any(a => a.Covers(test))).ToList())
        {
            // Only tests with no pending proposal or advisory covering them advance; their
            // observations are dropped too, since the evidence behind them is now settled.
            _store.Watermarks[test] = _store.PendingWatermarks[test];
            _store.PendingWatermarks.Remove(test);
            _store.Observations.Remove(test);
        }
    }

    // How the spec was faring when this edit was chosen — the runs the proposal was built from.
    (int Passed, int Total) Baseline(DreamProposal proposal)
    {
        if (_projects.Current is not { } p || proposal.SourceRuns.Count == 0)
            return (0, 0);

        var statuses = RunHistory.Collect(p.FullPath)
            .Where(r => proposal.SourceRuns.Contains(r.Folder))
            .SelectMany(r => r.Rows.Where(row => row.Name == proposal.SourceTest)
                .Select(row => row.Status))
            .ToList();
        // Example: source runs with statuses pass, fail, pass for this test give a baseline of (2,
        // 3). Without a project or source runs it is (0, 0).
        return (statuses.Count(IsPassing), statuses.Count);
    }

    void DismissHistory(string entryId)
    {
        var i = _store.History.FindIndex(h => h.Id == entryId);
        if (i >= 0)
            _store.History[i] = _store.History[i] with { Dismissed = true };
    }

    static TimeSpan? EstimateRemaining(TimeSpan elapsed, int done, int total)
    {
        if (done <= 0 || done >= total)
            return null;
        // Linear extrapolation from the average so far: 30 s elapsed after 3 of 8 items gives 10 s
        // each, so 50 s remain. Null on the first item, when there is no average yet.
        return elapsed / done * (total - done);
    }

    // Reflect every run of this test, then analyze once over the whole batch.
    async Task AnalyzeItemAsync(
        WorkItem item,
        IReadOnlyList<RunStats> allRuns,
        List<DreamEditHistoryEntry> history,
        IVlmProvider provider,
        PassResults results,
        CancellationToken cancellationToken)
    {
        var observations = new List<Observation>();

        foreach (var run in item.Evidence)
        {
            var reflection = await _reflector.ReflectAsync(item.Test, run, provider, cancellationToken)
                .ConfigureAwait(false);
            observations.AddRange(reflection.Observations);
        }

        results.FreshObservations[item.Test] = observations;

        var (retrospectives, reverts) = Retrospective(item, allRuns, history);

        var input = new DreamAnalysisInput(
            item.Test, item.TestFile, item.Targets, observations, item.Evidence.Count, retrospectives);
        var analysis = await _analyzer.AnalyzeAsync(input, provider, cancellationToken).ConfigureAwait(false);

        var everything = analysis.Proposals.Concat(reverts).ToList();
        if (everything.Count == 0 && analysis.Advisories.Count == 0)
        {
            results.AnalyzedWatermarks[item.Test] = item.NewestFolder;
            return;
        }

        results.Produced.AddRange(everything);
        results.Advisories.AddRange(analysis.Advisories);
        results.ProposedWatermarks[item.Test] = item.NewestFolder;
    }

    // One consolidation call for the whole pass.
    async Task ConsolidateAsync(
        List<WorkItem> work,
        IVlmProvider provider,
        PassResults results,
        CancellationToken cancellationToken)
    {
        if (!DreamConsolidator.IsNeeded(results.Produced, results.Advisories))
            return;

        _progress = new DreamProgress("Consolidating", "Merging overlapping suggestions");
        RaiseChanged();

        // Only files some suggestion actually names.
        var files = results.Produced.Select(p => p.TargetFile).Distinct(StringComparer.Ordinal)
            .ToDictionary(f => f, ReadOrEmpty, StringComparer.Ordinal);

        // Which runs back which suggestion — so a merge can inherit the newest one, and so a
        // proposal that came out unexplained can still be traced back to its evidence.
        var sources = work.ToDictionary(
            w => w.Test,
            w => (IReadOnlyList<string>)w.Evidence.Select(e => e.RunFolder).ToList(),
            StringComparer.Ordinal);

        var input = new DreamConsolidationInput(results.Produced, results.Advisories, files, sources);
        var consolidated = await _consolidator.ConsolidateAsync(input, provider, cancellationToken)
            .ConfigureAwait(false);

        results.Produced.Clear();
        results.Produced.AddRange(consolidated.Proposals);
        results.Advisories.Clear();
        results.Advisories.AddRange(consolidated.Advisories);

        // A proposal's watermark holds its evidence back from being analyzed again until it is
        // applied or dismissed. A merged duplicate was already analyzed once in its own right;
        // letting its sources stay held would make the very next pass rewrite that same spec
        // all over again.
        foreach (var (test, version) in results.ProposedWatermarks.ToList())
        {
            if (results.Produced.Any(p => p.Covers(test)) ||
                results.Advisories.Any(a => a.Covers(test)))
                continue;

            results.ProposedWatermarks.Remove(test);
            results.AnalyzedWatermarks[test] = version;
        }
    }

    // ---- Retrospective ----

    static (List<DreamPriorEdit> Retro, List<DreamProposal> Reverts) Retrospective(
        WorkItem item,
        IReadOnlyList<RunStats> allRuns,
        List<DreamEditHistoryEntry> history)
    {
        var retro = new List<DreamPriorEdit>();
        var reverts = new List<DreamProposal>();

        foreach (var h in HistoryFor(history, item.Test, item.Targets).Where(h => !h.Dismissed))
        {
            var r = ComputeOutcome(h, allRuns);
            retro.Add(new DreamPriorEdit(h.TargetFile, h.Target, h.Kind, h.Before, h.After, r));

            // Never a revert of a revert — an undone edit is settled, not retried.
            if (r == EditOutcome.NotImproved)
                reverts.Add(BuildRevert(h, item.Test));
        }

        return (retro, reverts);
    }

    // Apply = write the evidenced wording. Replace in place when the "before" text is found;
    // otherwise append the new wording.
    //
    // Returns false when a refinement, or an edit to a test or procedure, has nowhere to go:
    // its target was deleted after the proposal was made. Re-creating a deleted file as a side
    // effect of "apply" would be the wrong thing to claim.
    static bool ApplyEdit(DreamProposal proposal)
    {
        var path = proposal.TargetFile;
        // Rules, ui, setup and teardown appends may create their file; tests, procedures and any
        // refine need an existing target.
        if (!File.Exists(path) && MustAlreadyExist(proposal))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (TryRefineInPlace(proposal, path))
            return true;
        AppendOrCreate(path, proposal.After);
        return true;
    }

    static bool MustAlreadyExist(DreamProposal proposal) =>
        proposal.Kind == EditKind.Refine
        || proposal.Target is ProposalTarget.Test or ProposalTarget.Procedure;

    static bool TryRefineInPlace(DreamProposal proposal, string path)
    {
        if (proposal.Kind != EditKind.Refine)
            return false;
        var before = proposal.Before;
        if (string.IsNullOrEmpty(before))
            return false;
        if (!File.Exists(path))
            return false;

        var content = File.ReadAllText(path);
        // Only the first ordinal match is replaced; later identical occurrences stay untouched.
        var ix = content.IndexOf(before, StringComparison.Ordinal);
        // A missing Before falls through to an append of After, so a refine whose text was edited
        // away still lands in the file.
        if (ix < 0)
            return false;

        File.WriteAllText(path, content.Remove(ix, before.Length).Insert(ix, proposal.After));
        return true;
    }

    static void AppendOrCreate(string path, string text)
    {
        if (!File.Exists(path))
        {
            File.WriteAllText(path, text + "\n");
            return;
        }

        var content = File.ReadAllText(path);
        // A separator is added only when the file has content that does not end in a newline, so
        // the appended text always starts on its own line.
        var sep = content.Length == 0 || content.EndsWith('\n') ? "" : "\n";
        File.AppendAllText(path, sep + text + "\n");
    }

    // ---- Gathering ----

    List<WorkItem> GatherWork(IReadOnlyList<RunStats> runs, string testsRoot, string projectRoot)
    {
        var testFiles = Directory.Exists(testsRoot) ? TestTree.CollectAllTestFiles(testsRoot) : [];
        var fileBySafeName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in testFiles)
            fileBySafeName[TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(file))] = file;

        var procedures = CollectProcedures(projectRoot);

        // Test name → every (run, row) evidence.
        var byTest = new Dictionary<string, List<(RunStats Run, RunTestRow Row)>>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            if (!IsReadyForAnalysis(run))
                continue;

            foreach (var row in run.Rows)
                if (IsUnanalyzed(row.Name, run.Folder))
                {
                    if (!byTest.TryGetValue(row.Name, out var bucket))
                        byTest[row.Name] = bucket = [];
                    bucket.Add((run, row));
                }
        }

        var work = new List<WorkItem>();
        foreach (var (test, evidence) in byTest)
        {
            var evidenceItems = evidence
                .Select(r => new DreamRunEvidence(
                    r.Run.Folder,
                    r.Row.Status,
                    LoadTranscript(r.Run.FullPath),
                    LoadIssues(r.Run.FullPath, test)))
                .ToList();

            // Ordinal max of the folder names, which is the newest run given their timestamp
            // naming.
            var newestFolder = evidence.Select(r => r.Run.Folder).OrderBy(f => f, StringComparer.Ordinal).Last();
            // "Externally modified" compares against when the runs were recorded, not against
            // now.
            var newestRunUtc = evidence.Select(r => RunReferenceTimeUtc(r.Run.FullPath)).Max();
            var testFile = fileBySafeName.TryGetValue(TestTree.SanitizeFilename(test), out var f)
                ? f
                : Path.Combine(testsRoot, test + ".md");
            var targets = BuildTargets(test, testFile, testsRoot, procedures, newestRunUtc);

            work.Add(new WorkItem(
                test,
                testFile,
                targets,
                evidenceItems,
                newestFolder));
        }

        return work;
    }

    // Edits made on behalf of this test, or to any file it can edit.
    static IEnumerable<DreamEditHistoryEntry> HistoryFor(
        IReadOnlyList<DreamEditHistoryEntry> history, string test, IReadOnlyList<DreamEditableTarget> targets)
    {
        var targetPaths = targets.Select(t => t.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return history.Where(h => h.SourceTest == test || targetPaths.Contains(h.TargetFile));
    }

    static EditOutcome ComputeOutcome(DreamEditHistoryEntry entry, IReadOnlyList<RunStats> allRuns)
    {
        // Folder names sort chronologically, so an ordinal greater-than selects runs started after
        // the one the edit was made for.
        List<string> later = allRuns
            .Where(r => string.CompareOrdinal(r.Folder, entry.AppliedForRun) > 0)
            .SelectMany(r => r.Rows.Where(row => row.Name == entry.SourceTest).Select(row => row.Status))
            .ToList();

        // "Changed" here means the target was edited again after the edit — judged against the
        // moment it was applied, never against whichever run happens to come next.
        bool targetChangedAfter = later.Count > 0 && ChangedSince(entry.TargetFile, entry.AppliedAtUtc);

        return DreamOutcome.Decide(entry.BaselinePassed, entry.BaselineTotal, later, targetChangedAfter);
    }

    static bool IsPassing(string status) => TestResultStatus.IsPassing(status);

    // A revert is an ordinary refine proposal that swaps the earlier edit back.
    static DreamProposal BuildRevert(DreamEditHistoryEntry entry, string test)
    {
        string before, after;
        // Refine and any non-append kind swap the wording back; a missing Before throws rather
        // than writing an empty replacement.
        if (entry.Kind != EditKind.Append)
        {
            // Swap the edited wording back for what it replaced.
            before = entry.After;
            after = entry.Before ?? throw new InvalidOperationException("A refine edit records what it replaced.");
        }
        else
        {
            // Remove exactly what was appended.
            before = entry.After;
            // Reverting an append turns it into a refine that replaces the appended text with
            // nothing, so it applies in place only if that text still appears verbatim.
            after = "";
        }

        return new DreamProposal(
            entry.Target,
            entry.TargetFile,
            EditKind.Refine,
            before,
            after,
            "A later check suggests this earlier change didn't help — reverting it.",
            test,
            []) { IsRevert = true, RevertsEntryId = entry.Id };
    }

    // The test spec, every folder-level spec in scope, and every procedure the project defines.
    static List<DreamEditableTarget> BuildTargets(
        string test,
        string testFile,
        string testsRoot,
        IReadOnlyList<(string Name, string Path)> procedures,
        DateTimeOffset newestRunUtc)
    {
        var targets = new List<DreamEditableTarget>();

        foreach (var (target, folder) in FolderSpecials)
        {
            var path = DreamEditTargets.ResolveSpecial(testFile, testsRoot, folder);
            targets.Add(new DreamEditableTarget(target, folder, path, ReadOrEmpty(path), ChangedSince(path, newestRunUtc)));
        }

        targets.Add(new DreamEditableTarget(ProposalTarget.Test, test, testFile, ReadOrEmpty(testFile),
            ChangedSince(testFile, newestRunUtc)));

        foreach (var (name, path) in procedures)
            targets.Add(new DreamEditableTarget(ProposalTarget.Procedure, name, path, ReadOrEmpty(path),
                ChangedSince(path, newestRunUtc)));

        return targets;
    }

    // A run's own time, from its folder.
    static DateTimeOffset RunReferenceTimeUtc(string runFullPath)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(runFullPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A run we cannot stat is not news — everything in it looks unchanged.
            return DateTimeOffset.MaxValue;
        }
    }

    static bool ChangedSince(string path, DateTimeOffset cutoffUtc)
    {
        try
        {
            return File.Exists(path) && File.GetLastWriteTimeUtc(path) > cutoffUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // unreadable is not "changed"
        }
    }

    static List<(string Name, string Path)> CollectProcedures(string projectRoot)
    {
        // Only the project's own procedures, under `procedures/`.
        var dir = Path.Combine(projectRoot, "procedures");
        if (!Directory.Exists(dir))
            return [];

        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => TestTree.TestExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (Path.GetFileNameWithoutExtension(f), f))
            .ToList();
    }

    static string ReadOrEmpty(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    // The run's recorded conversation, flattened to text.
    static string LoadTranscript(string runFolder)
    {
        var path = Path.Combine(runFolder, "conversation.json");
        if (!File.Exists(path))
            return "";

        try
        {
            var messages = JsonSerializer.Deserialize<List<ChatMessage>>(File.ReadAllText(path));
            return messages is null
                ? ""
                : string.Join("\n", messages.Select(m => $"[{m.Role}] {m.AsText()}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return "";
        }
    }

    static string? LoadIssues(string runFolder, string test)
    {
        var path = Path.Combine(
            runFolder,
            TestTree.SanitizeFilename(test),
            "issues.md");
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    bool IsUnanalyzed(string test, string runFolder)
    {
        if (!IsAfterActivation(runFolder))
            return false;

        // A test with no watermark is unanalyzed for every run after the activation floor;
        // otherwise only runs newer than its watermark count.
        return !_store.Watermarks.TryGetValue(test, out var done) ||
               string.CompareOrdinal(runFolder, done) > 0;
    }

    // Folder names sort by start time ("yyyy-MM-dd_HH-mm-ss"), so ordinal comparison is chronological.
    bool IsAfterActivation(string runFolder) =>
        string.CompareOrdinal(runFolder, _store.ActivationFloor ?? "") > 0;

    // A run with nothing new to examine is not work — not in the count, not something a pass
    // would ever start from.
    bool HasUnanalyzedTest(RunStats run) =>
        run.Rows.Any(row => IsUnanalyzed(row.Name, run.Folder));

    // Only runs read from a finished summary report are analyzed.
    bool IsReadyForAnalysis(RunStats run) => run.FromSummaryReport && HasUnanalyzedTest(run);

    // First time dreaming runs for a project, its current history is already "seen" —
    // turning dreaming on must not instantly go spend money reviewing old test runs.
    void SyncActivationFloor()
    {
        // The ledger belongs to whichever project is open; until it has loaded for that
        // project, leave the floor alone.
        if (!IsLoadedForOpenProject())
            return;

        if (CanDream())
        {
            if (_store.ActivationFloor is null)
            {
                // An empty project yields "", leaving no run before the floor.
                _store.ActivationFloor = NewestRunFolder();
                _ = SaveAsync();
            }
            return;
        }

        // Turning dreaming off drops the floor, so a later re-enable does not treat every
        // run as old news.
        if (!_config.Enabled && _store.ActivationFloor is not null)
        {
            _store.ActivationFloor = null;
            // Fire-and-forget save: this runs inside a synchronous recount, and SaveAsync itself
            // checks CanPersist.
            _ = SaveAsync();
        }
    }

    // The newest completed report in any run — used to anchor a freshly-enabled ledger
    // against existing history (see SyncActivationFloor).
    string NewestRunFolder() =>
        _projects.Current is { } p
            ? RunHistory.Collect(p.FullPath).Select(r => r.Folder).OrderBy(f => f, StringComparer.Ordinal).LastOrDefault() ?? ""
            : "";

    // ---- Plumbing ----

    void OnRunCompleted(Runs.Run _) => Recount();
    void OnStoreChanged() => Recount();
    void OnConfigChanged() => Recount();

    // A switch to another project drops the notice about the previous one; every change recounts.
    void OnProjectChanged()
    {
        // Reference comparison: only a different project object clears the notice; other revisions
        // of the same one only recount.
        if (!ReferenceEquals(_projects.Current, _lastProject))
        {
            _lastProject = _projects.Current;
            _lastNotice = null;
        }

        Recount();
    }

    void Recount()
    {
        // Before counting: anchor this project's floor, so no run is counted against a floor
        // that is not yet set.
        SyncActivationFloor();

        // Dreaming off, or nothing yet loaded for this project: count zero, never look.
        var runs = CollectRunsIfDreaming();

        RunsToAnalyze = runs.Count(IsReadyForAnalysis);
        Readiness = new DreamingReadiness(RunsToAnalyze);
        RaiseChanged();
    }

    List<RunStats> CollectRunsIfDreaming()
    {
        if (!CanDream() || _projects.Current is not { } project)
            return [];
        return RunHistory.Collect(project.FullPath);
    }

    // Enabled is a preference of one project. Off — whatever it says — until both that
    // project's ledger and its settings have loaded.
    bool CanDream() => _config.Enabled && IsLoadedForOpenProject();

    bool IsLoadedForOpenProject() =>
        _config.EnabledIsCurrent && _store.IsLoadedForOpenProject;

    async Task SaveAsync()
    {
        if (_store.CanPersist)
            await _store.SaveAsync().ConfigureAwait(false);
    }

    void RaiseChanged()
    {
        // The shell signal is derived on every change, never set by hand.
        _activity.HasAction = State == DreamingState.ResultsReady
                              || (State is DreamingState.Idle or DreamingState.Failed && Readiness.IsReady);

        Changed?.Invoke();
    }

    // What one pass decided before anything is committed — committed atomically, or not at all.
    sealed class PassResults
    {
        public List<DreamProposal> Produced { get; } = [];
        public List<DreamAdvisory> Advisories { get; } = [];
        public Dictionary<string, string> AnalyzedWatermarks { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> ProposedWatermarks { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<Observation>> FreshObservations { get; } = new(StringComparer.Ordinal);
    }

    // One test's share of a pass: its evidence, and the newest run folder it covers.
    sealed record WorkItem(
        string Test,
        string TestFile,
        IReadOnlyList<DreamEditableTarget> Targets,
        IReadOnlyList<DreamRunEvidence> Evidence,
        string NewestFolder);

    const double PercentScale = 100d;

    public void Dispose()
    {
        _runs.RunCompleted -= OnRunCompleted;
        _store.Changed -= OnStoreChanged;
        _config.Changed -= OnConfigChanged;
        _projects.Changed -= OnProjectChanged;
    }
}
