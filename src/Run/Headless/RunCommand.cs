using System.Runtime.ExceptionServices;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;
using Microsoft.Extensions.DependencyInjection;
namespace BridaVan.Run.Headless;

internal static class RunCommand
{
    private static readonly HashSet<RunEnd> ConfigurationProblems = [RunEnd.Aborted, RunEnd.Misconfigured, RunEnd.MissingCredential, RunEnd.NotLoggedIn,
        RunEnd.NotConnected, RunEnd.ExtensionProblem, RunEnd.PlanProblem, RunEnd.ModelProblem];

    internal static async Task<(HeadlessRunJob? Job, int Code)> PrepareAsync(
        RunArgs options, CliConsole console, TextReader? input, CancellationToken cancellationToken)
    {
        var (prepared, preparationCode) = await HeadlessRunPreparation
            .PrepareAsync(options, console, input, cancellationToken).ConfigureAwait(false);
        if (prepared is null)
            return (null, preparationCode);

        return (await JobAsync(options, prepared, console).ConfigureAwait(false), 0);
    }

    public static async Task<int> ExecuteAsync(RunArgs options, RunSetupFactory setupFactory,
        TextWriter output, TextWriter error, CancellationToken cancellationToken, TextReader? input = null)
    {
        var console = options.Global.Console(output, error);
        // The linked source lets input end cancel the run without cancelling the caller's token.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (options.StopOnInputEnd)
        {
            // This is started and not awaited, so the run goes on while input is watched; only the
            // token changes.
            HeadlessRunStop.WhenInputEndsAsync(input ?? Console.In, stopping);
            cancellationToken = stopping.Token;
        }

        var (prepared, preparationCode) = await HeadlessRunPreparation
            .PrepareAsync(options, console, input, cancellationToken).ConfigureAwait(false);
        if (prepared is null)
            return preparationCode;

        // The sign-in warning comes only after preparation succeeds, so a failed preparation shows
        // just its own error.
        WarnOfEndingSignIn(options.Configuration.Hub, console);
        var job = await JobAsync(options, prepared, console).ConfigureAwait(false);
        var run = RunnerService.Create(request: job.Request, projectRoot: job.ProjectRoot, runFolder: job.AgentWorkspace);
        return await DriveAsync(job, run, setupFactory, console, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<HeadlessRunJob> JobAsync(
        RunArgs options, HeadlessRunPreparation.Prepared prepared, CliConsole console)
    {
        var secrets = await HeadlessRunSecrets.ReadAsync(options, console).ConfigureAwait(false);
        if (secrets.OverrideNotice is { } notice)
            console.Warning(notice);
        return new HeadlessRunJob(options, prepared, secrets, await RequestAsync(options, prepared).ConfigureAwait(false));
    }

    private static async Task<RunRequest> RequestAsync(RunArgs options, HeadlessRunPreparation.Prepared prepared)
    {
        var (context, target, device) = prepared;
        var test = new TestSpec(target, options.Plan, options.TestFiles);
        var surface = new SurfaceSpec(device)
        {
            CustomTools = context.CustomTools,
            AdHoc = HeadlessDeviceResolver.IsAdHoc(device),
        };
        var request = new RunRequest(test, surface, new RunOrigin(
            options.Source, options.SourceDetail, Analytics: AnalyticsModeOf(options.Global.Mode)), options.Label);
        request.Agent = new() { Caching = HeadlessRunPreparation.CachingOverridesFor(options), Guidance = await options.Configuration.PartAsync<InFlightGuidanceConfig>(options.ProjectRoot).ConfigureAwait(false) };
        var withReports = new ReportSpec().With("junit", options.Reporters.Contains("junit"));
        var reporting = await options.Configuration.PartAsync<ReportingConfig>(options.ProjectRoot).ConfigureAwait(false);
        request.Report = withReports.With("execution-reports",
            ExecutionReportsReporter.SettingFor(ReportPolicies.For(reporting, context.ProjectRoot, options.Plan)));
        return request;
    }

    internal static async Task<int> DriveAsync(HeadlessRunJob job, BridaVan.Operations.Run.Services.Runs.Run run,
        RunSetupFactory setupFactory, CliConsole console, CancellationToken cancellationToken)
    {
        HeadlessRunSetup setup;
        // Only configuration and connection failures become exit code 3; any other exception from
        // the factory propagates unchanged.
        try { setup = await setupFactory(job.Options, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (StopsTheRunAtStartup(ex))
        {
            console.Error(ex.Message);
            return 3;
        }
        // The device layer is released whatever the run returns or throws.
        try { return await RunAsync(job, run, setup, console, cancellationToken).ConfigureAwait(false); }
        finally { await DisposeQuietlyAsync(setup.DeviceLayer, console).ConfigureAwait(false); }
    }

    private static async Task<int> RunAsync(HeadlessRunJob job, BridaVan.Operations.Run.Services.Runs.Run run, HeadlessRunSetup setup, CliConsole console, CancellationToken cancellationToken)
    {
        var options = job.Options;
        var context = job.Prepared.Context;
        var secrets = job.Secrets;
        // With streaming off the stream is null, and both the using and the later dispose accept
        // that.
        using var rows = options.StreamConversation
            ? new ConversationRowStream(run.Log.Buffer, Console.Out)
            : null;
        var record = new HeadlessRunRecord(options, run);
        await record.CaptureAsync(setup.Provider, setup.ProviderLabel).ConfigureAwait(false);
        if (secrets.OverrideNotice is { } notice)
            run.Log.Notice(notice);
        using var reports = HeadlessRunReports.ExecutionReportsFor(options, setup);
        await using var services = HeadlessServiceCollectionExtensions.AddHeadlessRun(
            HeadlessServiceCollectionExtensions.AddHeadless(new ServiceCollection(), options.Configuration),
            options, setup,
            new RunSecrets(secrets.Values, secrets.Agent, secrets.Authenticators),
            reports)
            .BuildServiceProvider();

        var runner = services.GetRequiredService<RunnerService>();
        var listener = new HeadlessRunConsole.Listener(console, context);
        var outcome = await runner.RunAsync(run, new()
        {
            Run = [listener],
            Agent = [listener],
            Surface = [listener],
            Connecting = new HeadlessRunConsole.Booting(console),
            SurfaceConnected = _ =>
                HeadlessRunConsole.AnnounceModelAsync(options, setup, record, console),
            ReviewerResolved = reviewer => (reviewer ?? setup.Provider) is { } model
                ? record.CaptureInFlightGuidanceModelAsync(model)
                : Task.CompletedTask,
            TestsStarting = _ => {
                console.Info($"Output: {context.AgentWorkspace}");
                return Task.CompletedTask;
            },
        }, cancellationToken).ConfigureAwait(false);

        // The stream is closed before the outcome is printed so streamed rows cannot mix with the
        // summary lines.
        rows?.Dispose();
        if (outcome.Result is not { } result)
        {
            if (options.StreamConversation)
                HeadlessRunReports.WriteRunFolder(run, options, console);
            return NeverWalked(outcome, console);
        }

        // The reports are finished before the run folder is written.
        if (reports is not null && result.End != RunEnd.Canceled)
            await reports.FinishAsync(console).ConfigureAwait(false);

        return Conclude(result, options, context, console,
            () => HeadlessRunReports.WriteRunFolder(run, options, console));
    }

    private static int Conclude(RunResult result, RunArgs options, RunnerContext context,
        CliConsole console, Action writeRunFolder)
    {
        // The not-run notice is skipped for a canceled run, since its tests stopped on request
        // rather than being left out.
        if (result.End is not RunEnd.Canceled)
            if (result.Collector.NotRunNotice() is { } notice)
                console.Warning(notice);

        // A run that never started writes its folder but no reports or stats, and exits with 3.
        if (NeverStarted(result, console) is { } never)
        {
            writeRunFolder();
            return never;
        }

        // Reports are written before the run folder in both branches.
        HeadlessRunReports.Write(options, context, result.Collector, console);
        writeRunFolder();
        return Ended(result, options.SelectedDevice, console);
    }

    // The run ended before it walked any tests, so there is an end and a
    // failure even though no result came back.
    private static int NeverWalked(RunOutcome outcome, CliConsole console)
    {
        // Aborted, misconfigured, missing-credential and not-logged-in ends, and a device, extension,
        // plan or model that could not be set up, all exit with 3, with the failure's message when there is one.
        if (ConfigurationProblems.Contains(outcome.End))
        {
            console.Error(outcome.Failure?.Message ?? $"The run ended early: {outcome.End}.");
            return 3;
        }
        if (outcome.End is RunEnd.Canceled)
        {
            console.Error("Run canceled.");
            // 130 is the usual shell code for a run stopped by interrupt.
            return 130;
        }
        // The cause is rethrown unchanged.
        ExceptionDispatchInfo.Throw(outcome.Failure ?? new RunEndedEarlyException(outcome.End));
        // This return is never reached, since the line above always throws; it only satisfies the
        // compiler.
        return 1;
    }

    private static int? NeverStarted(RunResult result, CliConsole console)
    {
        // Null means the run did start and the caller goes on to report it.
        if (result.End != RunEnd.Unstarted) return null;
        console.Error(result.Failure?.Message ?? "The run could not be prepared.");
        return 3;
    }

    private static int Ended(RunResult result, Profile? device, CliConsole console)
    {
        var detail = result.Failure?.Message;
        switch (result.End)
        {
            case RunEnd.Aborted:
                console.Error($"Could not connect to the device '{device?.Name}': {detail}");
                return 3;
            case RunEnd.Canceled:
                console.Error("Run canceled.");
                return 130;
            case RunEnd.CredentialsRejected:
                console.Error($"The credentials were rejected: {detail}");
                return 3;
            // An incomplete run prints its stats but exits with 3 whatever they would give.
            case RunEnd.Incomplete:
                HeadlessRunConsole.ReportStats(result.Collector, console);
                return 3;
            case RunEnd.Faulted:
                console.Error($"Run failed: {detail}");
                // A faulted run keeps the stats code when it is nonzero, and a zero becomes 5.
                return NeverPassed(HeadlessRunConsole.ReportStats(result.Collector, console));
            default:
                // Any other end exits with the code the stats give.
                return HeadlessRunConsole.ReportStats(result.Collector, console);
        }
    }

    // A teardown failure is reported and does not override the run's exit code.
    private static async Task DisposeQuietlyAsync(IAsyncDisposable? deviceLayer, CliConsole console)
    {
        if (deviceLayer is null) return;
        try { await deviceLayer.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            console.Error($"Warning: releasing the device failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A configuration failure or a failed device connection stops the run
    /// before it starts.
    /// </summary>
    private static bool StopsTheRunAtStartup(Exception ex) =>
        ex is ArgumentException or InvalidOperationException
            or CliConfigException or ConfigurationException
            or DeviceConnectException;

    /// <summary>A faulted run never exits with zero.</summary>
    private static int NeverPassed(int exitCode)
    {
        return exitCode is 0 ? 5 : exitCode;
    }

    /// <summary>
    /// When the stored CLI sign-in ends very soon, say so on the console the user
    /// just ran.
    /// </summary>
    internal static void WarnOfEndingSignIn(CliHubCredentials? hub, CliConsole console, DateTimeOffset? now = null)
    {
        // There is no warning when there is no hub, no session or no end time.
        if (hub?.Session?.Login.SignInEndsAt is not { } at) return;
        // The now parameter lets the time be fixed; it defaults to the current UTC time.
        var left = at - (now ?? DateTimeOffset.UtcNow);
        // The warning shows only inside the window: an end of 2 days away warns if EndWarning is
        // at least 2 days, and an end already past never warns.
        if (left > TimeSpan.Zero && left <= CliAccount.EndWarning)
            console.Warning($"The CLI's sign-in ends on {CliAccount.Day(at)}: run 'bridavan login' to renew it.");
    }

    /// <summary>
    /// Every mode except Ci counts as interactive for analytics.
    /// </summary>
    internal static AnalyticsCliMode AnalyticsModeOf(CliMode mode) => mode is CliMode.Ci
        ? AnalyticsCliMode.Ci
        : AnalyticsCliMode.Interactive;
}
