using System.Diagnostics;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.InFlightGuidance;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// <b>An opened run, end to end.</b> One owner for the whole run lifecycle: the agent and its device, every test and plan evaluation,
/// and the finalization that scores and reports. <see cref="BeginAsync"/> assembles it from a <see cref="RunSessionRequest"/>;
/// <see cref="WalkAsync"/> opens the device and drives the walk; <see cref="End"/> finalizes it.
/// </summary>
public sealed class RunSession : IDisposable
{
    private readonly RunSessionRequest _request;
    private readonly RunEngine _engine;

    private readonly SummaryCollector _collector;
    private readonly VerdictCounter _counter;
    /// <summary>
    /// 0 until the completed analytics event has been claimed, then 1. It is set through
    /// Interlocked so the event fires once even if End runs more than once.
    /// </summary>
    private int _ended;

    /// <summary>
    /// Starts when the constructor runs, at the end of BeginAsync, so the reported duration
    /// excludes reviewer setup and test planning.
    /// </summary>
    private readonly Stopwatch _started = Stopwatch.StartNew();

    private RunSession(RunSessionRequest request, RunHooks hooks, RunEngine engine, VerdictCounter counter,
        InFlightGuideCallback? guide)
    {
        _request = request;
        Hooks = hooks;
        _engine = engine;
        _collector = counter.Collector;
        _counter = counter;
        Guide = guide;
    }

    /// <summary>The assembled hook bus — the request's own listener and <c>sinks</c>, together with the verdict counter. The GUI subscribes to it, so it drains the same stream the console does.</summary>
    public RunHooks Hooks { get; }

    /// <summary>The In-Flight Guidance review the agent consults on stuck, errored and finishing turns; <c>null</c> when guidance is off or its reviewer could not be set up — the run is unchanged either way.</summary>
    public InFlightGuideCallback? Guide { get; }

    /// <summary>
    /// Opens a run: subscribes the hook bus, builds the engine over the context, plans the ordered tests and schedules them into
    /// the summary, and — with analytics set — says the run has started. Throws on an invalid selection or plan, exactly as the
    /// engine's own entry points do, and runs nothing.
    /// </summary>
    public static async System.Threading.Tasks.Task<RunSession> BeginAsync(RunSessionRequest request,
        IReadOnlyList<BridaVan.Operations.Run.Engine.IRunHooks>? sinks = null)
    {
        RunnerContext context = request.Context;
        SummaryCollector collector = new SummaryCollector(context.AgentWorkspace);
        VerdictCounter counter = new VerdictCounter(collector);
        RunHooks hooks = new RunHooks(request.Log, sinks, counter);
        // The counter and the bus refer to each other, so the link is closed here. Until it is
        // set, the counter ignores every phase event.
        counter.Hooks = hooks;

        // The reviewer is set up once for the run, before any phase — its provider is needed before the agent exists. Reviewing never blocks
        // a run: optional guidance that cannot be arranged is reported on the run log and switched off.
        InFlightGuideCallback? guide = await BuildGuideAsync(request, hooks).ConfigureAwait(false);

        RunEngine engine = new RunEngine(context, hooks, request.Caching.Resolve(context.ProjectRoot), guide);
        IReadOnlyList<String> tests = PlannedTests.Resolve(context.ProjectRoot, request.Target, request.Plan, request.SelectedTestFiles);
        // The collector learns every planned test before the hooks announce the plan and before
        // any phase event can arrive.
        collector.Schedule(tests);
        hooks.OnTestsPlanned(tests);

        RunAnalyticsFacts? facts = request.AnalyticsFacts;
        if (facts != null)
        {
            // The started event carries the planned test count, taken after planning succeeded; a
            // throwing plan emits nothing.
            request.Analytics.Capture(RunAnalytics.Started(facts, tests.Count));
        }

        return new RunSession(request, hooks, engine, counter, guide);
    }

    /// <summary>
    /// Opens the device and walks every planned test and plan evaluation, then finalizes — so the outcome, the analytics event and
    /// the run's resources are settled the moment the walk ends, never at garbage collection. One place in the engine catches a
    /// session's failures: credential rejection, device failure, and a mid-run crash converge in <c>End</c>'s report.
    /// </summary>
    public async System.Threading.Tasks.Task<RunResult> WalkAsync(BridaVan.Agent agent,
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>? beforeTests = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            (RunEnd End, System.Exception? Cause)? opened = await OpenAsync(agent, cancellationToken).ConfigureAwait(false);
            // A value here means the device never opened, through cancellation or failure, so the
            // walk is skipped entirely.
            if (opened.HasValue)
            {
                return End(opened.Value.End, opened.Value.Cause);
            }

            // The seam between opening and walking — the run page attaches the live screen here. A hook failure reaches the catch below
            // like any other: it never crashes a run that has not started its walk.
            if (beforeTests != null)
            {
                await beforeTests(cancellationToken).ConfigureAwait(false);
            }

            await _engine.RunTargetAsync(agent, _request.Target, _request.Plan, cancellationToken, _request.SelectedTestFiles).ConfigureAwait(false);

            // A credential rejection is recorded but does not stop the walk; it surfaces only once the target has been
            // walked, so no test after the rejection is burned against an invalid key.
            System.Exception? rejected = _engine.CredentialsRejected;
            // The rejection outranks Completed, so a walk that finished after a rejected key still
            // ends as CredentialsRejected.
            return rejected != null ? End(RunEnd.CredentialsRejected, rejected) : End(RunEnd.Completed);
        }
        catch (System.OperationCanceledException)
        {
            // A cancellation from opening, the beforeTests hook or the walk ends as Canceled, with
            // no failure attached.
            return End(RunEnd.Canceled);
        }
        catch (System.Exception ex) when (Boundary.Tolerates(ex))
        {
            // Only exceptions Boundary.Tolerates accepts are turned into RunFailed. Others escape
            // without End running, so no summary or completed event is produced.
            return End(RunEnd.RunFailed, ex);
        }
    }

    /// <summary>
    /// Finalizes the run: the summary is written when the request asked for it, and the completed event is captured at most once
    /// when analytics are set.
    /// </summary>
    public RunResult End(RunEnd end, System.Exception? failure = null)
    {
        // Recorded first, so the written summary and the analytics rows both reflect how the run
        // ended.
        _collector.NoteEnd(end);

        if (_request.WriteSummary)
        {
            WriteSummary();
        }

        RunAnalyticsFacts? facts = _request.AnalyticsFacts;
        // The flag guards only the analytics event. Calling End again still records the end again
        // and rewrites the summary.
        if (facts != null && System.Threading.Interlocked.Exchange(ref _ended, 1) == 0)
        {
            _request.Analytics.Capture(RunAnalytics.Completed(facts, end, _collector.Rows(), _started.Elapsed));
        }

        return new RunResult(end, _collector, failure);
    }

    /// <summary>Detaches the verdict counter from the hook bus, so later phase events no longer reach the summary collector.</summary>
    public void Dispose()
    {
        // Does not finalize: a session disposed without End writes no summary and sends no
        // completed event.
        _counter.Hooks = null;
    }

    /// <summary>Opens the agent and its device, mapping a cancellation or a device failure onto the outcome it ends the run with. Returns <c>null</c> when the device is open.</summary>
    private static async System.Threading.Tasks.Task<(RunEnd End, System.Exception? Cause)?> OpenAsync(BridaVan.Agent agent, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            await agent.OpenAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (System.OperationCanceledException)
        {
            return (RunEnd.Canceled, null);
        }
        catch (System.Exception ex) when (Boundary.Tolerates(ex))
        {
            return (RunEnd.DeviceFailed, ex);
        }
    }

    /// <summary>
    /// Builds the run's In-Flight Guidance review, or <c>null</c> when guidance is off or there is no reviewer to build the callback on.
    /// It reviews every round the agent hands off and every verdict it proposes, on the configured reviewer model, and it never blocks a
    /// run — so a reviewer that cannot be arranged reports on the run log and the run goes on unreviewed.
    /// </summary>
    private static async System.Threading.Tasks.Task<InFlightGuideCallback?> BuildGuideAsync(RunSessionRequest request, RunHooks hooks)
    {
        BridaVan.Operations.Run.Engine.Configuration.InFlightGuidanceConfig config = request.Guidance;
        if (!config.Enabled)
        {
            return null;
        }

        try
        {
            InFlightGuidanceModelSource? source = request.InFlightGuidanceModel;
            // The source gets the hook bus, so it can report while resolving the reviewer model.
            IVlmProvider? reviewer = source != null ? await source(hooks).ConfigureAwait(false) : null;

            // With no separate reviewer model resolved, the reviewer falls back to the agent's own provider.
            reviewer ??= request.Provider;

            if (reviewer == null)
            {
                // Thrown only to reach the catch below, which reports the problem as a notice and
                // switches guidance off.
                throw new System.InvalidOperationException("the run has no model for the reviewer to share.");
            }

            return new InFlightGuideCallback(new InFlightGuide(), reviewer, config, hooks);
        }
        catch (System.Exception ex) when (Boundary.Tolerates(ex))
        {
            hooks.OnNotice($"In-Flight Guidance disabled — could not set up the reviewer: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Writes the summary report. A failure here is not a run failure — the outcome was decided
    /// above — and the hook bus is still draining, so it lands on the run log instead of escaping.
    /// </summary>
    private void WriteSummary()
    {
        try
        {
            _collector.Write();
        }
        catch (System.Exception ex) when (Boundary.Tolerates(ex))
        {
            Hooks.OnNotice($"Could not write the summary report: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns each phase's outcome into a verdict the moment it completes, and raises per-test events. Once detached from the bus
    /// it records nothing more.
    /// </summary>
    private sealed class VerdictCounter : IRunHooks
    {
        public VerdictCounter(SummaryCollector collector)
        {
            Collector = collector;
        }

        public SummaryCollector Collector { get; }
        public RunHooks? Hooks { get; set; }

        public void OnPhaseStart(PhaseKind kind, String file)
        {
            if (Hooks != null)
            {
                Collector.OnPhase(PhaseWire.Of(kind), file);
            }
        }

        public void OnPhaseEnd(PhaseKind kind, String file, PhaseStatus status, String? reason)
        {
            // Read once into a local, so a detach between the check and the calls below cannot
            // null the bus mid-way.
            RunHooks? hooks = Hooks;
            if (hooks == null)
            {
                return;
            }

            String? verdict = Collector.OnPhaseEnd(PhaseWire.Of(kind), file, PhaseWire.Of(status), reason);
            // A null verdict raises no events for this phase.
            if (verdict == null)
            {
                return;
            }

            hooks.OnPhaseVerdict(new PhaseVerdict(PhaseWire.Of(kind), file, verdict));
            // Only Test phases whose report verdict maps to a known outcome raise a test-end
            // event; plan verdicts stop at OnPhaseVerdict.
            if (kind == PhaseKind.Test && TestOutcomes.FromReportVerdict(verdict) is { } outcome)
            {
                hooks.OnTestEnd(file, outcome);
            }
        }
    }
}

/// <summary>The verdict of one finished phase — a finished test verdict also reaches the run page as a test-end event.</summary>
/// <param name="Kind"><see cref="PhaseWire.Test"/> or <see cref="PhaseWire.Plan"/>.</param>
/// <param name="File">The file run.</param>
/// <param name="Status"><see cref="PhaseWire.Passed"/>, <see cref="PhaseWire.Failed"/> or <see cref="PhaseWire.Skipped"/>.</param>
public sealed record PhaseVerdict(String Kind, String File, String Status);
