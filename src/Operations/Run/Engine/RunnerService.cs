using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using BridaVan.Extending;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Surface;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Starts test runs: creates a tracked <see cref="Services.Runs.Run"/> from a <see cref="RunRequest"/>, runs it to its
/// end, and stops it on demand. How a run ended, and what stopped it short, is returned as a <see cref="RunOutcome"/>;
/// stopping a run is treated as a normal end rather than an error.
/// </summary>
public sealed partial class RunnerService
{
    private readonly ISurfaceService Surfaces;
    private readonly ModelProviderService Models;
    private readonly IRunSecretsSource Secrets;
    private readonly IDesktopAnalytics Analytics;
    private readonly IExecutionReportQueue? ExecutionReports;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight = new();

    public RunnerService(
        ISurfaceService surfaces,
        ModelProviderService models,
        IRunSecretsSource secrets,
        IDesktopAnalytics? analytics = null,
        IExecutionReportQueue? executionReports = null)
    {
        Surfaces = surfaces;
        Models = models;
        Secrets = secrets;
        Analytics = analytics ?? NoAnalytics.Instance;
        ExecutionReports = executionReports;
    }

    /// <summary>
    /// Creates the tracked <see cref="Services.Runs.Run"/> for the run described by <paramref name="request"/>.
    /// <paramref name="runId"/> lets the caller choose the run's id; without one a new id is made.
    /// </summary>
    public static Services.Runs.Run Create(RunRequest request, string projectRoot, string runFolder, string? runId = null) =>
        new(request, runId ?? Guid.NewGuid().ToString("N"), projectRoot, runFolder);

    /// <summary>
    /// Runs a run to its end, and does not return until it has one. Back from this, the run is finished and its machine
    /// released.
    /// </summary>
    public async Task<RunOutcome> RunAsync(Services.Runs.Run run, RunObservers observers, CancellationToken cancellationToken = default)
    {
        // A run that has already ended is reported as stopped and left untouched, so its recorded
        // end is not overwritten.
        if (run.IsEnded)
        {
            return new RunOutcome(RunEnd.Stopped, null, null);
        }

        // The linked source lets Cancel stop this run as well as the caller's token; it is
        // registered under the run's id so Cancel can find it, and removed in finally before
        // disposal.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _inFlight[run.RunId] = stopping;
        // From here on every step sees the linked token, so an operator stop reaches the walk,
        // secrets, model and device alike.
        cancellationToken = stopping.Token;
        var log = run.Log;
        var reporters = new RunReporters(run, log, ExecutionReports);
        try
        {
            run.MarkStarting();
            var walk = observers with
            {
                Run = [.. observers.Run, new PlannedTestsSink(run), reporters],
                TestsStarting = async token =>
                {
                    // The run counts as running from the moment its tests start — the walk has built the run's devices
                    // and model by then.
                    run.MarkRunning();
                    if (observers.TestsStarting is { } starting)
                    {
                        await starting(token).ConfigureAwait(false);
                    }
                },
            };
            // The walk is awaited with the linked token, so both the caller's token and Cancel
            // reach it; WalkAsync rethrows after recording a never-walked summary, which lands in
            // the catch blocks below.
            var result = await WalkAsync(run, walk, cancellationToken).ConfigureAwait(false);
            {
                var notice = result.Collector.NotRunNotice();
                if (notice is not null)
                {
                    log.Notice(notice);
                }
                // Reporters are told the walk ended before Settle marks the run's final state.
                reporters.WalkEnded(result);
            }

            var failure = Settle(run, result);
            // A run that ended canceled is reported as stopped even when the walk itself claimed
            // another end, so a stop that raced a completion still reads as a stop.
            return new RunOutcome(
                run.Status == RunStatus.Canceled ? RunEnd.Stopped : result.End ?? RunEnd.Failed, result, failure);
        }
        catch (OperationCanceledException ex)
        {
            EndStopped(run);
            return new RunOutcome(RunEnd.Stopped, null, ex);
        }
        catch (Exception ex) when (run.CancelRequested || cancellationToken.IsCancellationRequested)
        {
            // A token that stopped the run from underneath it, whatever it surfaced as.
            EndStopped(run);
            return new RunOutcome(RunEnd.Stopped, null, ex);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            Fail(run, ex);
            return new RunOutcome(EndOf(ex), null, ex);
        }
        finally
        {
            // Removed before the linked source is disposed; Cancel may still hold it in between,
            // which is why it tolerates ObjectDisposedException.
            _inFlight.TryRemove(run.RunId, out _);
        }
    }

    private async Task<RunResult> WalkAsync(Services.Runs.Run run, RunObservers observers, CancellationToken cancellationToken)
    {
        // RunStart is raised before any plan, secret or model work, so a failure in those still
        // has a started run to end.
        var hooks = new RunHooks(run.Log, observers.Run, null);
        hooks.OnRunStart(new RunHeader(run.RunId, run.ProjectRoot, run.ProfileId, DateTimeOffset.Now));
        try
        {
            var result = await RunCoreAsync(run, observers, hooks, cancellationToken).ConfigureAwait(false);
            hooks.OnRunEnd(result);
            return result;
        }
        catch (Exception ex) when (ex is OperationCanceledException || Boundary.Tolerates(ex))
        {
            // The end is taken from the stop request first and the exception second, so a
            // cancellation surfacing as a device or model error still records as stopped.
            var end = run.CancelRequested || cancellationToken.IsCancellationRequested ? RunEnd.Stopped : EndOf(ex);
            var collector = NeverWalked(run, end);
            var notice = collector.NotRunNotice();
            if (notice is not null)
            {
                run.Log.Notice(notice);
            }

            // OnRunEnd is raised on this path as well, so observers always see a run end for every
            // run start, even when the walk threw.
            hooks.OnRunEnd(new RunResult(end, collector, ex));
            throw;
        }
    }

    /// <summary>
    /// The summary of a run that ended before its walk did: the tests it planned, and how it ended.
    /// </summary>
    private static SummaryCollector NeverWalked(Services.Runs.Run run, RunEnd end)
    {
        // The collector writes into the run's workspace, so the record of a run that never walked
        // sits with its other artifacts.
        var collector = new SummaryCollector(run.AgentWorkspace);
        try
        {
            collector.Schedule(PlannedTests.Resolve(
                run.ProjectRoot, WalkTarget(run), run.Plan, run.SelectedTestFiles));
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // The collector is what the record shows, and an unreadable target shows as an empty list.
        }

        collector.NoteEnd(end);
        return collector;
    }

    private static RunEnd EndOf(Exception failure) => failure switch
    {
        OperationCanceledException => RunEnd.Stopped,
        DeviceConnectException or DeviceNotReadyException => RunEnd.NotConnected,
        ExtendingLoadException => RunEnd.ExtensionProblem,
        TestPlanException => RunEnd.PlanProblem,
        ModelSetupException => RunEnd.ModelProblem,
        _ => RunEnd.Failed,
    };

    private async Task<RunResult> RunCoreAsync(
        Services.Runs.Run run,
        RunObservers observers,
        IRunHooks hooks,
        CancellationToken cancellationToken)
    {
        // Order matters: plan, then secrets, then model, then device, so the cheapest and most
        // likely problem fails first and no device is connected for a run that cannot start.
        ResolvePlan(run);
        var runSecrets = await Secrets.ReadAsync(run, cancellationToken).ConfigureAwait(false);
        var model = await ResolveModelAsync(run, cancellationToken).ConfigureAwait(false);
        if (observers.ModelResolved is { } resolved)
        {
            await resolved(model).ConfigureAwait(false);
        }

        var project = ContextOf(run, model, runSecrets);
        var surface = await Surfaces.BuildAsync(
                run, project, runSecrets.AgentVisible, hooks, observers.Connecting, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            if (observers.SurfaceConnected is { } connected)
            {
                await connected(surface.Description).ConfigureAwait(false);
            }

            // The request carries the connected device's description, which is known only after
            // the surface is built.
            return await RunOnAsync(
                    Request(run, observers, model, runSecrets, project with
                    {
                        DeviceInformation = surface.Description,
                    }),
                    surface, observers, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally so the machine is handed back whether the tests finished, failed or
            // were stopped.
            await GiveBackAsync(surface, run.ProfileName, hooks).ConfigureAwait(false);
        }
    }

    // Hands the machine back, and names doing it in the run's own transcript: leaving a machine can take a while, and a
    // transcript that goes quiet then reads as a hang.
    private static async Task GiveBackAsync(BaseSurface surface, string? device, IRunHooks hooks)
    {
        // The stage end is recorded in finally with succeeded left false when CloseAsync throws,
        // so a failed disconnect still closes its stage.
        hooks.OnStageStart(RunStage.DeviceRelease, device);
        var since = Stopwatch.GetTimestamp();
        var succeeded = false;
        try
        {
            await surface.CloseAsync().ConfigureAwait(false);
            succeeded = true;
        }
        finally
        {
            hooks.OnStageEnd(RunStage.DeviceRelease, device, Stopwatch.GetElapsedTime(since), succeeded);
        }
    }

    // Resolves the plan before any secret, model or device is set up, so a missing plan file fails the run first.
    private static void ResolvePlan(Services.Runs.Run run)
    {
        try
        {
            PlannedTests.Resolve(run.ProjectRoot, WalkTarget(run), run.Plan, run.SelectedTestFiles);
        }
        catch (FileNotFoundException ex) when (run.Plan is not null)
        {
            throw new TestPlanException(ex.Message, ex);
        }
    }

    private async Task<ResolvedModel> ResolveModelAsync(Services.Runs.Run run, CancellationToken cancellationToken)
    {
        try
        {
            return await Models.ForRunAsync(run.Request.Agent.Model, run.ProjectRoot, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Any tolerated error from model lookup becomes ModelSetupException, so EndOf maps it
            // to ModelProblem.
            throw new ModelSetupException(ex);
        }
    }

    private static string? WalkTarget(Services.Runs.Run run) =>
        run.Plan is null ? run.Target : run.Request.Tests.TestsRoot ?? run.Target;

    private static RunnerContext ContextOf(Services.Runs.Run run, ResolvedModel model, RunSecrets runSecrets)
    {
        var context = new RunnerContext
        {
            ProjectRoot = run.ProjectRoot,
            // The run's own folder is the one place its artifacts go.
            AgentWorkspace = run.AgentWorkspace,
            Secrets = runSecrets.Values,
            Authenticators = runSecrets.Authenticators,
            ModelAccess = model.Access,
            CustomTools = run.Request.Surface.CustomTools,
        };
        return run.Request.Tests.TestsRoot is { } testsRoot ? context with { TestsDir = testsRoot } : context;
    }

    private RunSessionRequest Request(
        Services.Runs.Run run,
        RunObservers observers,
        ResolvedModel model,
        RunSecrets runSecrets,
        RunnerContext context) => new()
    {
        Context = context,
        Target = WalkTarget(run),
        Plan = run.Plan,
        SelectedTestFiles = run.SelectedTestFiles,
        Provider = model.Provider,
        Truncation = ModelTruncation.Of(model.Truncation),
        AgentSecrets = runSecrets.AgentVisible,
        Caching = run.Request.Agent.Caching,
        Guidance = run.Request.Agent.Guidance,
        WriteSummary = false,
        // The guidance model is resolved only when guidance asks for it; one that resolves to the run's own model gives
        // no separate reviewer.
        InFlightGuidanceModel = new InFlightGuidanceModelSource(async hooks =>
        {
            var resolved = await Models.ForFeatureAsync(
                    run.Request.Agent.Guidance.Model,
                    "In-Flight Guidance",
                    new ModelScope
                    {
                        ProjectRoot = run.ProjectRoot,
                        RunSelection = run.Request.Agent.Model,
                        RunModel = model,
                        Notice = hooks.OnNotice,
                    })
                .ConfigureAwait(false);
            // Compared by reference: only the very object ForFeatureAsync hands back as the run's
            // model counts as the same model.
            var reviewer = ReferenceEquals(resolved, model) ? null : resolved.Provider;
            if (observers.ReviewerResolved is { } changed)
            {
                await changed(reviewer).ConfigureAwait(false);
            }

            return reviewer;
        }),
        Log = run.Log,
        Analytics = Analytics,
        AnalyticsFacts = new RunAnalyticsFacts(
            run.Source,
            run.Request.Origin.CliMode,
            DeviceKinds.Of(run.Request.Surface.Device)),
    };

    private static List<SurfaceToolList> ToolsOf(BaseSurface surface)
    {
        List<SurfaceToolList> lists =
        [
            .. surface.Targets.Select(target =>
                new SurfaceToolList(target.Name, [.. surface.ToolsOf(target).Select(tool => tool.Name)])),
        ];
        lists.Add(new SurfaceToolList(null, [.. surface.AddedTools(null).Select(tool => tool.Name)]));
        // Lists with no tools are dropped, including the surface-wide list that is always added
        // with a null name.
        return lists.Where(list => list.Tools.Count > 0).ToList();
    }

    /// <summary>
    /// Takes a finished walk to the end it ended on, and returns the run's failure when it stopped short. A stopped walk
    /// ends the run as stopped; an end that is not a completion fails the run, unless a stop was asked for.
    /// </summary>
    internal static Exception? Settle(Services.Runs.Run run, RunResult result)
    {
        switch (result.End)
        {
            // Stuck is concluded like a success: Conclude decides from the run's own results, not
            // from the end the walk reported.
            case RunEnd.Succeeded:
            case RunEnd.Completed:
            case RunEnd.Stuck:
                Conclude(run);
                return null;
            case RunEnd.Stopped:
            case RunEnd.Canceled:
                EndStopped(run);
                return new OperationCanceledException();
        }

        // A walk that ended short with no exception of its own still needs a failure to record and
        // return, so one is made from its end.
        var failure = result.Failure ?? new RunEndedEarlyException(result.End ?? RunEnd.Failed);
        // A stop that was asked for wins over the walk's own end, so a run interrupted into a
        // failure is recorded as stopped.
        if (run.CancelRequested)
        {
            EndStopped(run);
        }
        else
        {
            Fail(run, failure);
        }

        return failure;
    }

    /// <summary>
    /// Ends a run that completed, from what the run ran and not from what the model said about itself: the model declaring
    /// itself done while tests failed is still a failed run, and one that declares itself stuck while every test passed is
    /// still a successful one. A run that has already ended — stopped before its execution ended it — is left as it was.
    /// </summary>
    private static void Conclude(Services.Runs.Run run)
    {
        // A run already ended, for example stopped before its execution completed, keeps the end
        // it has.
        if (run.IsEnded)
        {
            return;
        }

        if (run.CancelRequested)
        {
            EndStopped(run);
            return;
        }

        // The verdict is taken from what the run folder holds, so the folder must be fully written
        // before this runs.
        var stats = RunFolder.ParseRun(run.AgentWorkspace);
        run.Summary = stats;
        var conclusion = RunVerdict.Conclude(stats, run.GetMessages());
        // isError mirrors success, so a run that does not pass always completes as an error.
        run.Complete(conclusion.Success, conclusion.Message, isError: !conclusion.Success);
    }

    private static void EndStopped(Services.Runs.Run run)
    {
        // Ending is done once: a run already ended keeps its status and gets no second stopped
        // notice.
        if (run.IsEnded)
        {
            return;
        }

        run.Log.Notice(StoppedMessage);
        run.MarkCanceled(StoppedMessage);
    }

    private static void Fail(Services.Runs.Run run, Exception failure)
    {
        var log = run.Log;
        // A failure already standing as the last error entry is not entered twice.
        var recorded = log.Buffer.Snapshot().LastOrDefault(r => r.Role == "error");
        // Compares against the bare failure message; entries written here carry the prefix and so
        // do not match it.
        if (recorded?.AsText() != failure.Message)
        {
            log.Error($"{FailedPrefix}{failure.Message}");
        }

        run.Failure = failure.Message;
        run.Complete(success: false, message: $"{FailedPrefix}{failure.Message}", isError: true);
    }

    public const string FailedPrefix = """
        Run failed: 
        """;
    public const string StoppedMessage = "Stopped by the operator.";

    /// <summary>Stops a run cooperatively.</summary>
    public void Cancel(Services.Runs.Run run)
    {
        if (run.IsEnded)
        {
            return;
        }

        // A queued run has no in-flight token yet, so it is marked canceled directly.
        if (run.Status == RunStatus.Queued)
        {
            // The run has not started, so stopping it cannot interrupt an operation.
            run.MarkCanceled(StoppedMessage);
            return;
        }

        // The request is recorded before the token is canceled, so the catch filters in RunAsync
        // see CancelRequested once the cancellation surfaces.
        run.RequestCancel();
        if (_inFlight.TryGetValue(run.RunId, out var source))
        {
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The run ended between the lookup and the cancel, which is the state this asks for anyway.
            }
        }
    }

    private sealed class Registrations(IReadOnlyList<IDisposable> registrations) : IDisposable
    {
        public void Dispose()
        {
            foreach (var registration in registrations)
            {
                registration.Dispose();
            }
        }
    }
}

/// <summary>
/// How a run ended: <see cref="End"/> says how, <see cref="Result"/> is the finished walk when there was one, and
/// <see cref="Failure"/> is what stopped the run short, when anything did.
/// </summary>
public sealed record RunOutcome(RunEnd End, RunResult? Result, Exception? Failure);

/// <summary>
/// A walk that ended short without a failure of its own: <see cref="RunnerService.Settle"/> fails the run with it and
/// returns it as the run's failure.
/// </summary>
public sealed partial class RunEndedEarlyException : Exception
{
    public RunEnd End { get; }
}

/// <summary>Builds the run records a project keeps.</summary>
public static class RunRecords
{
    /// <summary>The record that describes a run, in the shape its folder keeps.</summary>
    public static RunRecord Of(Services.Runs.Run run) => new(
        run.RunId,
        run.ProjectRoot,
        run.AgentWorkspace,
        run.Target,
        run.Request.Surface.AdHoc ? null : run.ProfileId,
        run.ProfileName,
        run.Plan,
        run.Label,
        run.Source,
        run.SourceDetail,
        run.StartedAt,
        run.ExecutionStartedAt,
        run.EndedAt,
        run.Success,
        run.Summary,
        run.GetMessages(),
        run.PlannedTests,
        run.PlannedTestFiles,
        run.Provenance,
        run.GuidanceProvenance,
        run.Failure);

    /// <summary>
    /// Writes the run's record into its folder, which exists from the run's start. Returns the report's path when the run
    /// wrote one.
    /// </summary>
    public static string? Write(Services.Runs.Run run)
    {
        RunPersistence.Write(Of(run));
        new RunReporters(run, log: null, executionReports: null).RecordWritten();
        // The path is returned only when the html report is enabled; whether the file exists is
        // not checked here.
        return !run.Request.Report.IsEnabled("html") ? null : Path.Combine(run.AgentWorkspace, "report.html");
    }
}
