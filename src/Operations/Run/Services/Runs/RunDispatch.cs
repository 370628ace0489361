using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The app's <see cref="IRunDispatch"/>: checks that a run can be driven here, completes its request from the open project
/// (custom tools, run model, in-flight guidance, tests folder, report policy) and hands it to the runner.
/// </summary>
public sealed class RunDispatch : IRunDispatch {

    private readonly ProjectManager _projects;
    private readonly RunnerService _runs;
    private readonly AppRunSources _sources;
    private readonly IConfigService? _config;
    private readonly TokenProvider _tokenProvider;
    private readonly WorkspaceState _workspace;
    private readonly IServiceProvider _services;

    public RunDispatch(ProjectManager projects, RunnerService runs, AppRunSources sources, TokenProvider tokenProvider, WorkspaceState workspace,
        IServiceProvider services, IConfigService? config = null) {
        _projects = projects;
        _runs = runs;
        _sources = sources;
        _config = config;
        _tokenProvider = tokenProvider;
        _workspace = workspace;
        _services = services;
    }

    /// <remarks>
    /// A cancellation ends the run as canceled; any other tolerated failure completes it as failed, with the reason logged.
    /// </remarks>
    public async Task DispatchAsync(Run run) {
        // A run already interrupted is not re-driven.
        if (run.Status == RunStatus.Canceled) return;
        try {
            // The checks run inside the try, so an unexpected failure while checking ends the run
            // the same way a failure while driving it does.
            var rejected = RejectReason(run);
            if (rejected != null) {
                run.Reject(rejected);
                return;
            }
            await DriveAsync(run);
        } catch (OperationCanceledException) {
            run.MarkCanceled("Stopped by the operator.");
        } catch (Exception) when (run.CancelRequested) {
            run.MarkCanceled("Stopped by the operator.");
        } catch (Exception ex) when (Boundary.Tolerates(ex)) {
            // One run ending badly must not topple the app: record why it failed.
            run.Log.Error("Run failed: " + ex.Message);
            run.Failure = ex.Message;
            run.Complete(success: false, "Run failed: " + ex.Message, isError: true);
        }
    }

    /// <summary>Why this run can't be driven in this app instance — or <c>null</c>.</summary>
    private string? RejectReason(Run run) {
        if (_projects.Current == null) return "No project is open in BridaVan Desktop.";
        if (run.Plan is { } planStem && !PlanStillRunnable(run, planStem, out var problem)) return problem;
        if (!MayAuthenticate()) return "BridaVan Desktop isn't signed in, and no valid license is present.";
        return null;
    }

    private async Task DriveAsync(Run run) {
        var reporting = _services.GetService(typeof(ExecutionReportService)) as ExecutionReportService;
        // The project's own custom tools.
        var request = run.Request with {
            Surface = run.Request.Surface with { CustomTools = _config?.Get<CustomToolsConfig>() ?? new CustomToolsConfig() },
        };
        // `with { }` copies the agent, so the model and guidance are set on the copy rather than
        // on the run's original request.
        var agent = request.Agent with { };
        var setup = await _sources.SetupAsync(run.ProjectRoot);
        agent = agent with { Model = setup.Runs.Selection };
        var asked = agent;
        var guidance = await InFlightGuidanceOfRun.ConfigAsync(_services, run);
        agent = asked with { Guidance = guidance };
        request.Agent = agent;
        // The open project's tests folder, else the one its project config names.
        var project = _projects.Current;
        request.Tests = request.Tests with {
            TestsRoot = project?.Tests.FullPath ?? Path.Combine(run.ProjectRoot, ProjectConfig.ReadTestsPath(run.ProjectRoot)),
        };
        // The execution-reports setting follows the project's reporting policy.
        var reportSpec = run.Request.Report;
        // When no ExecutionReportService is registered, execution reports are disabled.
        var report = reporting == null
            ? ReportPolicy.Never
            : ReportPolicies.For(await reporting.ReportingOfAsync(run.ProjectRoot), run.ProjectRoot, run.Plan);
        request.Report = reportSpec.With("execution-reports", ExecutionReportsReporter.SettingFor(report));
        run.Request = request;
        // The reviewer observer falls back to this model, which the model observer captures.
        IVlmProvider? runModel = null;
        await _runs.RunAsync(
            run,
            new RunObservers {
                ModelResolved = model => {
                    runModel = model.Provider;
                    return _sources.NoteModelAsync(run, model);
                },
                ReviewerResolved = reviewer => _sources.NoteReviewerAsync(run, reviewer ?? runModel!),
            });
    }

    private bool MayAuthenticate() {
        // Either a hub credential is present now, or a license entitles the app.
        if (HubCredentials.Current(_workspace, _tokenProvider) != null) return true;
        // The entitlement service is optional. If it is absent, the app counts as not entitled.
        return _services.GetService(typeof(EntitlementService)) is EntitlementService entitlement && entitlement.IsEntitled;
    }

    /// <summary>Whether this run's plan, as it is on disk now, still selects any tests.</summary>
    private static bool PlanStillRunnable(Run run, string planStem, out string problem) {
        var plans = Path.Combine(run.ProjectRoot, "plans");
        try {
            // The plan is reloaded from disk, so edits made since the run was queued count. A plan
            // that now expands to zero tests is rejected.
            if (TestPlan.LoadByStem(plans, planStem).Expand(run.ProjectRoot).TestFiles.Count == 0) {
                problem = $"Test plan '{planStem}' selects no tests — nothing to run.";
                return false;
            }
        } catch (Exception ex) when (ex is FileNotFoundException or TestPlanException) {
            problem = ex.Message;
            return false;
        }
        // The problem text is meaningful only when this returns false.
        problem = "";
        return true;
    }

    public Task CancelAsync(Run run) {
        _runs.Cancel(run);
        return Task.CompletedTask;
    }
}
