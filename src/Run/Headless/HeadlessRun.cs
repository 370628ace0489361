using BridaVan.Analytics;
using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Run.Headless;

/// <summary>
/// A headless run, in full: the inference provider the run uses, the trigger the run waits on
/// when asked, and the device layer its actions run through.
/// </summary>
internal static class HeadlessRun
{
    /// <summary>
    /// Hangs off the caller's token.
    /// <paramref name="setupFactory"/> lets a wrapper replace device-backed setup before a run is prepared.
    /// </summary>
    public static async Task<int> RunAsync(RunArgs options, RunSetupFactory? setupFactory,
        bool readConfiguration, CliAnalytics analytics, CancellationToken cancellationToken,
        TextReader? input = null)
    {
        // The names .env declares decide which declarations outrank the shell.
        var dotEnv = DotEnvFile.Load(Path.Combine(options.ProjectRoot, ".env"));
        // A wrapper that already supplies configuration skips reading it, and with it the proxy
        // setup below.
        if (readConfiguration)
        {
            try
            {
                options.Configuration = await CliConfiguration.ReadAsync(options.IgnoreAppSettings,
                    Environment.GetEnvironmentVariable,
                    CliAccount.Store(), dotEnv,
                    config: CliConfigFile.Load(options.ConfigFile)).ConfigureAwait(false);
                var startup = options.Global.Console(Console.Out, Console.Error);
                options.Configuration.ReportSeed(startup);
                await CliConfig.ReportProjectMigrationsAsync(options.ProjectRoot, startup).ConfigureAwait(false);
            }
            catch (CliConfigException e)
            {
                await Console.Error.WriteLineAsync(e.Message).ConfigureAwait(false);
                // Exit code 3 marks a configuration failure, distinct from the run's own 1, 4 and
                // 5.
                return 3;
            }
            // Before the first connection.
            await options.Configuration.ApplyProxyAsync().ConfigureAwait(false);
        }
        // The consent question and trigger mode share this console; it is built after
        // configuration so it follows the configured output mode.
        var askConsole = options.Global.Console(Console.Out, Console.Error);
        // The first run asks, before the run's stage line.
        if (options.Global.Mode == CliMode.Interactive)
            await CliAnalytics.AskOnFirstRunAsync(analytics.OpenConsent(), options.Global.Mode,
                askConsole, Console.In, cancellationToken).ConfigureAwait(false);
        // Analytics is bound to the output mode only after consent was asked, so the first run's
        // answer applies to this run.
        options.Analytics = analytics.For(options.Global.Mode);
        await options.Analytics.RefreshAsync().ConfigureAwait(false);
        CliAnalytics.Identify(options.Analytics, options.Configuration);
        // Both the trigger path and the direct run use the same factory, so a wrapper's
        // replacement covers every run.
        setupFactory ??= CreateSetupAsync;
        return options.Trigger is { } trigger
            ? await HeadlessTriggerMode.ExecuteAsync(options, trigger, new RunCommandSteps(setupFactory, askConsole),
                    askConsole, cancellationToken).ConfigureAwait(false)
            : await RunCommand.ExecuteAsync(options, setupFactory, Console.Out, Console.Error,
                cancellationToken, input ?? Console.In).ConfigureAwait(false);
    }

    /// <summary>
    /// The run's setup: the model it infers with and the device layer of the selected device.
    /// </summary>
    private static async Task<HeadlessRunSetup> CreateSetupAsync(RunArgs options, CancellationToken cancellationToken)
    {
        // Checked up front because the model lookup below does not take the token.
        cancellationToken.ThrowIfCancellationRequested();
        var (provider, truncation, label) = await ModelAsync(options).ConfigureAwait(false);
        var device = options.SelectedDevice
            ?? throw new InvalidOperationException("The run picks its device before it builds the device layer.");
        var services = await HeadlessDeviceServices.OpenAsync(device, options.DeviceProfiles, options,
            cancellationToken).ConfigureAwait(false);
        return new HeadlessRunSetup(services.GetRequiredService<SurfaceService>(), provider,
            HeadlessDeviceServices.Leaving(services, device), truncation)
        {
            ProviderLabel = label,
            ReportModel = job => HeadlessExecutionReports.ModelAsync(options, provider, job),
        };
    }

    /// <summary>
    /// The model this run infers with: the provider, the history truncation to apply, and where it came from.
    /// A bring-your-own model runs on its own credentials; otherwise the run infers on the hub.
    /// </summary>
    internal static async Task<(IVlmProvider Provider, TruncationSpec? Truncation, string Label)> ModelAsync(RunArgs options)
    {
        // An explicitly chosen non-hub provider skips the hub entirely: no credentials check and
        // no truncation, only the BYOM label.
        if (options.ModelProviderChosen && options.ModelProvider != "bridavan")
            return (Model(options), null, RunModelRules.ByomLabel(ProviderOf(options)));
        var configuration = options.Configuration;
        RunModelChoice? hubChoice = null;
        // The project's hub choice is consulted only when neither the provider nor the model id
        // came from flags; either flag overrides it.
        if (!options.ModelProviderChosen && options.ModelId is null)
        {
            hubChoice = await configuration.RunModelAsync(options.ProjectRoot, configuration.Entitlement).ConfigureAwait(false);
            // A project may name its own model through the hub, and that model still runs on its
            // own credentials rather than the hub's.
            if (hubChoice.Byom is { } byom)
                return (ModelSpecs.Create(HeadlessModelEnvironment.Fill(byom, Environment.GetEnvironmentVariable),
                        Environment.GetEnvironmentVariable), hubChoice.Truncation, byom.Label);
        }
        // Credentials are required only once the run is known to infer on the hub.
        await HeadlessInference.RequireCredentialsAsync(configuration).ConfigureAwait(false);
        // Precedence for the model id: flag, then the project's hub choice, then the built-in
        // default.
        var model = options.ModelId ?? hubChoice?.HubModelId ?? BridaVanModels.Default.Id;
        // Without a hub choice the truncation comes from the configured context tuning; with one,
        // the choice's own truncation wins.
        var truncation = hubChoice is null
            ? RunModelRules.Truncation(HeadlessInference.Tuning(configuration.Config).Context)
            : hubChoice.Truncation;
        return (HeadlessInference.Provider(configuration, model), truncation, "BridaVan Hub");
    }

    /// <summary>--model-provider airgap points at an inference server; the protocol is chosen from the model id and endpoint path.</summary>
    private static ModelProvider AirGapProtocol(RunArgs options) =>
        ModelProtocols.Detect(ModelBridgeTarget.AirGap, options.ModelId, options.ModelEndpoint);

    /// <summary>The id the provider factory keys its protocols by.</summary>
    private static string ProviderIdOf(ModelProvider protocol) =>
        protocol == ModelProvider.Anthropic ? "anthropic" : "openai-compatible";

    /// <summary>The requested BYOM protocol; airgap's depends on the model id and endpoint path.</summary>
    private static ModelProvider ProviderOf(RunArgs options) =>
        options.ModelProvider == "airgap" ? AirGapProtocol(options) : ProviderOf(options.ModelProvider);

    /// <summary>
    /// Any unrecognised id falls back to the hub provider, including "bridavan" itself.
    /// </summary>
    private static ModelProvider ProviderOf(string providerId) => providerId switch
    {
        "anthropic" => ModelProvider.Anthropic,
        "openai" => ModelProvider.OpenAI,
        "openai-compatible" => ModelProvider.OpenAICompatible,
        "vertex" => ModelProvider.Vertex,
        _ => ModelProvider.BridaVan,
    };

    private static IVlmProvider Model(RunArgs options)
    {
        string? environment(string name) => Environment.GetEnvironmentVariable(name);
        var model = HeadlessModelEnvironment.ModelId(options.ModelId, environment);
        if (options.ModelProvider == "vertex")
            return VlmProviderFactory.CreateVertex(model, options.VertexProject,
                options.VertexLocation, ReadVertexCredentials(options.VertexCredentials));
        // Airgap is not a factory id; it maps to "anthropic" or "openai-compatible" by the
        // detected protocol.
        var providerId = options.ModelProvider == "airgap" ? ProviderIdOf(AirGapProtocol(options)) : options.ModelProvider;
        return VlmProviderFactory.Create(providerId, model, options.ModelEndpoint,
            HeadlessModelEnvironment.Credentials(providerId, options.ModelEndpoint, options.ModelCredentials, environment));
    }

    /// <summary>The service-account JSON file's contents, read once before the provider exists; a flag that names a file that cannot be read is a start failure, not an in-session one.</summary>
    private static string? ReadVertexCredentials(string? path)
    {
        if (path is null)
            return null;
        try
        {
            // Read here so an unreadable file fails at start with a configuration error, exit code
            // 3, instead of inside the session.
            return File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CliConfigException($"The Vertex AI credentials file '{path}' could not be read: {e.Message}");
        }
    }
}
