using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Models.BridaVan;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Projects;
using BridaVan.Projects.Ports;
using BridaVan.Shared;

namespace BridaVan.Run.Headless;

internal sealed class HeadlessForgeEntitlements(CliConfiguration configuration) : IForgeEntitlements
{
    /// <inheritdoc />
    public bool HasModel => configuration.Hub is not null || configuration.Entitlement != ModelEntitlement.None;

    /// <inheritdoc />
    public bool VideoAllowed => configuration.Entitlement is ModelEntitlement.Hub or ModelEntitlement.AirGap;
}

internal sealed class HeadlessStoredSecrets(RunSecrets secrets) : IRunSecretsSource
{
    /// <inheritdoc />
    public Task<RunSecrets> ReadAsync(global::BridaVan.Operations.Run.Services.Runs.Run run, CancellationToken cancellationToken = default) =>
        Task.FromResult(secrets);
}

internal static class HeadlessInference
{
    public static IVlmProvider Provider(CliConfiguration configuration, string modelId, ImageConfig? image = null)
    {
        var service = configuration.Config;
        var inference = service.Get<InferenceConfig>();
        return VlmProviderFactory.CreateBridaVan(
            configuration.Hub?.WorkspaceId ?? inference.WorkspaceId,
            inference.Authorization,
            inference.Endpoint,
            modelId,
            configuration.Hub?.Session?.Authentication,
            configuration.Hub?.Token ?? inference.Token,
            image ?? Tuning(service).Image);
    }

    public static TuningConfig Tuning(IConfigService config) =>
        config.Get<ProvidersConfig>().Find("bridavan")?.Tuning ?? new TuningConfig();

    /// <summary>Checks there are credentials to talk to BridaVan with, renewing the CLI's sign-in
    /// where there is one.</summary>
    public static async Task RequireCredentialsAsync(CliConfiguration configuration)
    {
        // A signed-in session takes precedence over an access token: only the session's token is
        // renewed here, and the access-token and configured-credentials checks are skipped.
        if (configuration.Hub is { Session: { } session } hubSession)
        {
            await Renew(session).ConfigureAwait(false);
            return;
        }
        // Hub credentials without a session are an access token, so they are checked as given,
        // with nothing renewed.
        if (configuration.Hub is { } accessToken)
        {
            new BridaVanProviderOptions { WorkspaceId = accessToken.WorkspaceId, Token = accessToken.Token }.ValidateCredentials();
            return;
        }
        try
        {
            RequireConfiguredCredentials(configuration.Config.Get<InferenceConfig>());
        }
        catch (ConfigurationException)
        {
            // The configured check's ConfigurationException is replaced with a CLI message; a
            // local license gets setup advice rather than sign-in advice.
            throw new CliConfigException(
                configuration.Entitlement == ModelEntitlement.Local
                    ? "BridaVan Desktop runs with a local license, which runs on your own model, and none is set up. Set it up in BridaVan Desktop under Settings → AI Settings, with bridavan configure, or pass --model-provider."
                    : "The CLI has no BridaVan credentials: run 'bridavan login', or set BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN with an access token from the BridaVan Hub (your workspace → Access tokens)." + LockedKeychainHint());
        }
    }

    /// <summary>Checks there are credentials to talk to BridaVan with.</summary>
    public static void RequireConfiguredCredentials(InferenceConfig inference) => new BridaVanProviderOptions
    {
        WorkspaceId = inference.WorkspaceId,
        AuthorizationHeader = NullIfEmpty(inference.Authorization),
        Token = NullIfEmpty(inference.Token)
    }.ValidateCredentials();

    /// <summary>
    /// Every way renewal can fail becomes a CliConfigException, so the caller sees a configuration
    /// problem rather than a network or auth exception.
    /// </summary>
    private static async Task Renew(CliSession session)
    {
        try
        {
            await session.AccessTokenAsync().ConfigureAwait(false);
        }
        catch (AuthenticationException exception)
        {
            throw new CliConfigException(exception.Message);
        }
        catch (HttpRequestException exception)
        {
            throw new CliConfigException("BridaVan could not be reached to renew the CLI's sign-in: "
                                         + exception.Message);
        }
        catch (TaskCanceledException exception)
        {
            throw new CliConfigException("BridaVan could not be reached to renew the CLI's sign-in: "
                                         + exception.Message);
        }
    }

    /// <summary>
    /// The keychain hint is added only over SSH on macOS; everywhere else it is an empty suffix.
    /// </summary>
    private static string LockedKeychainHint() =>
        CliBrowser.InSshSession(System.Environment.GetEnvironmentVariable)
        && System.OperatingSystem.IsMacOS()
            ? " If you signed in with bridavan login, the macOS Keychain is locked in this SSH session: unlock it with 'security unlock-keychain'."
            : "";

    /// <summary>
    /// Empty strings count as unset, so an empty setting cannot pass the credentials check as a
    /// value.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}

/// <summary>Works out how to reach the model a run executes on.</summary>
internal static class HeadlessModelAccess
{
    private const string FlagRemedy = "Check --model-api-key, --model-token or --model-headers.";

    public static ModelAccess For(RunArgs options, string? providerLabel)
    {
        return For(options.Configuration, options, providerLabel);
    }
    
    public static ModelAccess For(CliConfiguration configuration, RunArgs options, string? providerLabel)
    {
        var provider = providerLabel ?? "BridaVan Hub";
        // A null label means the run uses the hub, so both go down the hub path.
        if (provider == "BridaVan Hub")
        {
            return new ModelAccess(
                "BridaVan Inference",
                configuration.Hub is { IsAccessToken: true } accessToken
                    ? "Check " + accessToken.Source + ": the token may be expired or revoked, or belong to another workspace."
                    : "The CLI's sign-in may be revoked, or the account may have left the workspace. Run 'bridavan login' again.");
        }
        // Without an explicit --model-provider, the model came from the desktop settings, so the
        // remedy points there rather than at command-line flags.
        if (options is null || !options.ModelProviderChosen)
        {
            return new ModelAccess(
                RunModelRules.ProviderName(provider),
                "The model comes from BridaVan Desktop. Check its credentials there under Settings → AI Settings, or with bridavan config set.");
        }
        return options.ModelProvider switch
        {
            "vertex" => new ModelAccess(
                "Vertex AI",
                "Pass a service-account key with --model-provider-vertex-credentials, or sign in with 'gcloud auth application-default login'."),
            "airgap" => new ModelAccess(
                "BridaVan AirGap",
                FlagRemedy),
            _ => new ModelAccess(RunModelRules.ProviderName(provider), FlagRemedy)
        };
    }
}

/// <summary>Fills in the model and its credentials from environment variables where none were
/// given.</summary>
internal static class HeadlessModelEnvironment
{
    /// <summary>
    /// An empty chosen model ID falls through to VLM_PROVIDER_MODEL_ID; if both are empty the
    /// result is null.
    /// </summary>
    public static string? ModelId(string? chosen, Func<string, string?> variable) =>
        NullIfEmpty(chosen)
        ?? NullIfEmpty(variable("VLM_PROVIDER_MODEL_ID"));

    public static ModelSpec Fill(ModelSpec spec, Func<string, string?> variable) =>
        spec with { ModelId = ModelId(spec.ModelId, variable) };

    public static string? ApiKey(string providerId, string endpoint, Func<string, string?> variable) =>
        ModelSpec.VendorKeyVariableOf(providerId, endpoint) is { } key
            ? NullIfEmpty(variable(key))
            : null;

    /// <summary>
    /// The environment key is used only when no API key, token or headers were given, so any
    /// explicit credential wins over the environment.
    /// </summary>
    public static VlmProviderFactory.ModelCredentials Credentials(
        string providerId,
        string endpoint,
        VlmProviderFactory.ModelCredentials credentials,
        Func<string, string?> variable) =>
        credentials is { ApiKey: null, Token: null, Headers: null }
            ? credentials with { ApiKey = ApiKey(providerId, endpoint, variable) }
            : credentials;

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}

internal sealed record HeadlessRunModel(RunArgs Options, HeadlessRunSetup Setup);

/// <summary>Writes an execution report after each run.</summary>
internal sealed class HeadlessExecutionReports(
    Func<ExecutionReportJob, Task<IVlmProvider>> model,
    Func<string, Usage, Task<decimal?>> price) : IExecutionReportQueue, IDisposable
{
    private const string Feature = "Execution reports";

    /// <summary>
    /// The last argument, 2, is passed to the queue as is.
    /// </summary>
    private readonly ExecutionReportQueue _queue = new(
        new ExecutionReportWriter((modelId, usage, _) => price(modelId, usage)),
        (job, _) => model(job),
        2);

    private readonly List<Task<ExecutionReportSidecar>> _queued = [];

    public void Enqueue(
        string projectRoot,
        string runFolder,
        string testName,
        IReadOnlyList<ChatMessage> rows,
        string modelId)
    {
        // A null job means nothing is worth reporting for this run, so nothing is queued.
        var job = ExecutionReportJob.TryCreate(projectRoot, runFolder, testName, rows, modelId);
        if (job is null)
        {
            return;
        }
        // Enqueue may be called from several runs at once, so the list is locked; FinishAsync
        // takes a snapshot under the same lock.
        lock (_queued)
        {
            _queued.Add(_queue.EnqueueAsync(job));
        }
    }

    /// <summary>Waits for the reports, then says how many were written and warns about those
    /// that were not.</summary>
    public async Task FinishAsync(CliConsole console)
    {
        Task<ExecutionReportSidecar>[] queued;
        lock (_queued)
        {
            queued = [.. _queued];
        }
        if (queued.Length == 0)
        {
            return;
        }
        console.Info("Writing " + Count(queued.Length) + "…");
        // Waiting for the queue to go idle before awaiting the snapshot lets every queued job
        // finish, not just the ones in the snapshot.
        await _queue.WhenIdleAsync().ConfigureAwait(false);
        var reports = (await Task.WhenAll(queued).ConfigureAwait(false)).ToList();
        // A null sidecar counts as failed, as does any state other than Completed.
        var failed = reports.Where(r => r?.State != ExecutionReportState.Ready).ToList();
        if (failed.Count == 0)
        {
            console.Info(Count(reports.Count) + " written.");
            return;
        }
        // The first non-empty error stands for all failures; when none has text, the reason shown
        // is "canceled".
        var reason = failed.Select(r => r?.Error).FirstOrDefault(e => e is { Length: > 0 }) ?? "canceled";
        console.Warning($"{failed.Count} of {Count(reports.Count)} could not be written: {reason}");
    }

    private static string Count(int n) => n == 1 ? "1 execution report" : $"{n} execution reports";

    public void Dispose() => _queue.Dispose();

    public static async Task<IVlmProvider> ModelAsync(
        RunArgs options,
        IVlmProvider runModel,
        ExecutionReportJob job)
    {
        var configuration = options.Configuration;
        var model = await configuration.FeatureModelAsync<ReportingConfig>(
            job.ProjectRoot,
            c => c.Model,
            configuration.Entitlement,
            Feature).ConfigureAwait(false);
        // An own model is built from its spec with environment fallbacks, and a hosted model goes
        // through BridaVan Inference. Any other choice reuses the run's own model.
        switch (model)
        {
            case ModelChoice.Own own:
                return ModelSpecs.Create(HeadlessModelEnvironment.Fill(own.Spec, System.Environment.GetEnvironmentVariable),
                                         System.Environment.GetEnvironmentVariable);
            case ModelChoice.Hosted hosted:
                return HeadlessInference.Provider(configuration, hosted.ModelId);
            default:
                return runModel;
        }
    }
}

/// <summary>The picture of a run the CLI shows: which model, whose behalf, to which BridaVan.</summary>
internal static class HeadlessRunInfo
{
    private const string ProxyModeKey = "network.proxy.mode";
    private const string Mask = "********";
    private const int ShownCharacters = 3;

    public static string Model(string? providerLabel, string? modelId) =>
        RunModelRules.ProviderName(providerLabel ?? "BridaVan Hub") + " · " + (modelId ?? "default");

    public static string? Workspace(CliHubCredentials? hub) => hub switch
    {
        { Session: { } session } h => $"{session.Login.WorkspaceName} ({h.WorkspaceId}, {h.Source})",
        { Source: "BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN" } h => h.WorkspaceId + " (BRIDAVAN_WORKSPACE_ID)",
        { } h => h.WorkspaceId + " (" + h.Source + ")",
        _ => null
    };

    /// <summary>Why a run on BridaVan Inference passes over the user's own model on the BridaVan hub:
    /// an access token cannot say who they are. Null when nothing is passed over.</summary>
    public static async Task<string?> OwnModelPassedOverAsync(CliConfiguration configuration, string? projectRoot, bool runsOnInference)
    {
        // Only access tokens lose the own model; a signed-in session can say who the user is, and
        // runs off Inference have nothing passed over.
        if (!runsOnInference || configuration.Hub is not { IsAccessToken: true })
        {
            return null;
        }
        return await configuration.OwnModelOnHubAsync(projectRoot).ConfigureAwait(false)
            ? "BridaVan Desktop runs your own model on the BridaVan hub, which needs to know who you are, and an access token (BRIDAVAN_TOKEN or inference.token) does not say. This run uses BridaVan Inference."
            : null;
    }

    public static async Task StatusAsync(CliConfiguration configuration, CliConsole console, bool ignoringAppSettings, string? projectRoot)
    {
        console.Info($"BridaVan Desktop settings: {AppSettings(configuration, ignoringAppSettings)}");
        console.Info($"Credentials: {Credentials(configuration.Hub)}");
        if (Workspace(configuration.Hub) is { } workspace)
        {
            console.Info($"Workspace: {workspace}");
        }
        if (configuration.Hub is { Token: { } token })
        {
            console.Info($"Token: {MaskToken(token)}");
        }
        console.Info($"Entitlement: {ModelEntitlements.Label(configuration.Entitlement)}");
        await ModelStatusAsync(configuration, projectRoot, console).ConfigureAwait(false);
        var mode = SourceOf(configuration, ProxyModeKey);
        console.Info($"Proxy: {Value(configuration, ProxyModeKey) ?? "system"} ({mode})");
    }

    private static string AppSettings(CliConfiguration configuration, bool ignoring) => ignoring || configuration.Source == AppSettingsSource.Ignored ? "ignored (--ignore-app-settings)" : configuration.Source == AppSettingsSource.None ? "none on this machine" : "used";

    public static async Task<string> ModelSourceAsync(CliConfiguration configuration, string? projectRoot, bool ownModel)
    {
        // An own model is located by its provider key, a hosted one by its model ID.
        var leaf = ownModel ? "provider" : "modelId";
        var project = projectRoot is null ? null : await configuration.ConfigOf(projectRoot).LoadAsync().ConfigureAwait(false);
        // The per-run key is used if either the resolved or the project config sets it; otherwise
        // the global key is reported.
        var perRun = SetsIt(configuration, project, "runs.model." + leaf)
            ? "runs.model." + leaf
            : "globalModel." + leaf;
        // A value from an explicit resolved source beats the project file. None or Default counts
        // as not set.
        if (configuration.Resolved is { } resolved && resolved.OriginOf(perRun).Source is not (ConfigSource.None or ConfigSource.Default))
        {
            return SettingSource.Of(resolved.OriginOf(perRun)).Label;
        }
        if (project is null)
        {
            return SourceOf(configuration, perRun);
        }
        var origin = project.OriginOf(perRun);
        // A project origin is shown only for project scopes; other scopes fall back to the
        // resolved label.
        return origin.Scope is PersistenceScope.Project or PersistenceScope.ProjectPersonal
            ? SettingSource.Of(origin).Label
            : SourceOf(configuration, perRun);
    }

    private static bool SetsIt(CliConfiguration configuration, ResolvedConfig? project, string key) => (configuration.Resolved?.OriginOf(key).Source ?? ConfigSource.None) != ConfigSource.None || (project?.OriginOf(key).Source ?? ConfigSource.None) != ConfigSource.None;

    /// <summary>
    /// With no resolved config, the source is reported as the user scope.
    /// </summary>
    private static string SourceOf(CliConfiguration configuration, string key) => configuration.Resolved is { } resolved ? SettingSource.Of(resolved.OriginOf(key)).Label : SettingSource.User.Label;

    private static string? Value(CliConfiguration configuration, string key) => configuration.Resolved is { } resolved ? ConfigEditor.Get(resolved.Value, key)?.ToString() : null;

    /// <summary>
    /// Tokens of 8 characters or fewer show only the mask. Longer ones keep their last 3, so
    /// "abcdefghijk" becomes "********ijk".
    /// </summary>
    internal static string MaskToken(string token) =>
        token.Length <= Mask.Length ? Mask : Mask + token[^ShownCharacters..];

    private static async Task ModelStatusAsync(CliConfiguration configuration, string? projectRoot, CliConsole console)
    {
        var choice = await configuration.RunModelAsync(projectRoot, configuration.Entitlement).ConfigureAwait(false);
        var origin = await ModelSourceAsync(configuration, projectRoot, choice.Byom is not null).ConfigureAwait(false);
        console.Info(choice.Byom is { } spec
            ? $"Model: {Model(spec.Label, spec.ModelId)} ({origin})"
            : $"Model: {Model(null, choice.HubModelId)} ({origin})");
        if (await OwnModelPassedOverAsync(configuration, projectRoot, choice.Byom is null).ConfigureAwait(false) is { } caveat)
        {
            console.Warning(caveat);
        }
    }

    private static string Credentials(CliHubCredentials? hub)
    {
        return hub is null
            ? "none"
            : hub.Session is not { } session
                ? "Access Token"
                : "BridaVan account" + (session.Login.Email is { } e ? " " + e : "") + (session.Login.SignInEndsAt is { } until ? " (bridavan login), signed in until " + CliAccount.Day(until) : " (bridavan login)");
    }
}
