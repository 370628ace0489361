using BridaVan.AppData.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;

namespace BridaVan.Run.Headless;

/// <summary>
/// Serves models to a run that no desktop started, from the CLI configuration
/// and the environment.
/// </summary>
internal sealed class HeadlessModelHost(
    CliConfiguration configuration,
    HeadlessRunModel? run = null) : IModelHost
{
    public Task<ModelSetup> SetupAsync(
        string projectRoot,
        CancellationToken cancellationToken = default)
        => configuration.ModelSetupAsync(projectRoot);

    public ModelEntitlement Entitlement => configuration.Entitlement;

    public Models.IVlmProvider Hosted(string modelId, ImageConfig image)
        => HeadlessInference.Provider(configuration, modelId, image);

    public ModelAccess AccessOf(string providerLabel)
        => HeadlessModelAccess.For(configuration, run?.Options, providerLabel);

    /// <summary>
    /// The model the run set up itself, if it has one.
    /// </summary>
    public ResolvedModel? Supplied
    {
        get
        {
            // Without a run or its provider, no model is supplied, and the host resolves models
            // from the configuration.
            if (run?.Setup.Provider is not { } provider)
                return null;

            return new ResolvedModel(
                provider,
                run.Setup.Truncation,
                run.Setup.ProviderLabel ?? "BridaVan Hub",
                HeadlessModelAccess.For(configuration, run.Options, run.Setup.ProviderLabel));
        }
    }

    /// <summary>
    /// Completes the model spec from the environment variables.
    /// </summary>
    public ModelSpec? Prepare(ModelSpec model)
        => HeadlessModelEnvironment.Fill(model, Environment.GetEnvironmentVariable);
}
