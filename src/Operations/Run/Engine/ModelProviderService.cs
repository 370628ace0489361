using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Builds the model provider a run and each of its project parts use — hosted inference or
/// your own model, as the entitlement allows.
/// </summary>
public sealed class ModelProviderService(IModelHost host, Func<string, string?>? variable = null)
{
    /// <summary>The feature name of in-flight guidance.</summary>
    public const string InFlightGuidanceFeature = "In-Flight Guidance";

    private IModelHost host = host;

    private readonly Func<string, string?> _variable = variable ?? Environment.GetEnvironmentVariable;

    /// <summary>Builds the provider of a model-settings model.</summary>
    /// <remarks>
    /// The host prepares the spec first (<see cref="IModelHost.Prepare"/>); variables are read through
    /// the service's lookup, the process environment by default.
    /// </remarks>
    public IVlmProvider Build(ModelSpec model)
        => ModelSpecs.Create(host.Prepare(model), _variable);

    /// <summary>Resolves the run's model.</summary>
    /// <remarks>
    /// A host's <see cref="IModelHost.Supplied"/> model answers first, without reading anything.
    /// Otherwise the project's model setup is read, and a <paramref name="selection"/> naming a
    /// provider or a model takes over the run's.
    /// </remarks>
    public async Task<ResolvedModel> ForRunAsync(ModelSelection? selection, string? projectRoot, CancellationToken cancellationToken = default)
    {
        // A supplied model short-circuits everything, so neither the setup nor the selection is
        // read.
        if (host.Supplied is { } supplied)
            return supplied;

        var read = await SetupOfAsync(projectRoot, selection, cancellationToken).ConfigureAwait(false);
        return OfRun(read);
    }

    /// <summary>
    /// Resolves the model of a project part that is not the run itself — its own selection, or
    /// none: the run's model. A model set to its own provider runs on the run's model when the
    /// entitlement forbids an own model, with a notice naming the reason.
    /// </summary>
    /// <remarks>
    /// A <paramref name="scope"/> supplies the project, the run's selection, the run's model and
    /// where notices go.
    /// </remarks>
    public async Task<ResolvedModel> ForFeatureAsync(ModelSelection? selection, string feature, ModelScope? scope = null, CancellationToken cancellationToken = default)
    {
        // The setup is read with the run's selection applied, so a part that falls back resolves
        // to the same run model as ForRunAsync.
        var setup = await SetupOfAsync(scope?.ProjectRoot, scope?.RunSelection, cancellationToken).ConfigureAwait(false);
        // Null from OfFeature means "same as run": the scope's already resolved run model is
        // reused, and the run is resolved afresh only when no scope gives one.
        return OfFeature(setup, selection, feature, scope?.Notice) ?? scope?.RunModel ?? OfRun(setup);
    }

    /// <summary>A hosted inference model by its id, with the default image settings.</summary>
    public IVlmProvider Hosted(string modelId) => host.Hosted(modelId, new BridaVan.Shared.ImageConfig());

    /// <summary>
    /// The hosted Gemini model for transcription, or <c>null</c> without a license or BridaVan
    /// employee account.
    /// </summary>
    public ResolvedModel? ForTranscription() => host.Entitlement is
        ModelEntitlement.License or ModelEntitlement.BridaVanHubEmployee
        ? OfHosted(BridaVanModels.Gemini.Id, new BridaVan.Shared.ImageConfig(), truncation: null)
        : null;

    private ResolvedModel OfRun(ModelSetup setup)
    {
        var run = RunModelRules.ResolveRun(setup, host.Entitlement);
        return run.Byom is { } spec
            ? OfOwn(spec, run.Truncation)
            : OfHosted(run.HubModelId, setup.InferenceTuning.Image, run.Truncation);
    }

    private ResolvedModel? OfFeature(ModelSetup setup, ModelSelection? selection, string feature, Action<string>? notice)
    {
        var choice = RunModelRules.ResolveFeature(setup, selection, host.Entitlement, feature);
        // The notice is raised before the choice is used, and is dropped when no scope gives a
        // sink.
        if (choice.Notice is { } reason)
            notice?.Invoke(reason);

        return choice switch
        {
            ModelChoice.Own(var spec) => OfOwn(spec, truncation: null),
            ModelChoice.Hosted(var modelId) => OfHosted(modelId, setup.InferenceTuning.Image, truncation: null),
            _ => null,
        };
    }

    private ResolvedModel OfOwn(ModelSpec own, TruncationSpec? truncation)
        => Resolved(Build(own), truncation, own.Label) with { ModelId = own.ModelId ?? "provider default", Own = own };

    private ResolvedModel OfHosted(string modelId, BridaVan.Shared.ImageConfig image, TruncationSpec? truncation)
        => Resolved(host.Hosted(modelId, image), truncation, RunModelRules.HubProviderLabel) with
        {
            ModelId = modelId,
        };

    private async Task<ModelSetup> SetupOfAsync(string? projectRoot, ModelSelection? selection, CancellationToken cancellationToken)
    {
        // Without a project root the host is asked with an empty root.
        var configured = await host.SetupAsync(projectRoot ?? string.Empty, cancellationToken).ConfigureAwait(false);
        // A selection naming either a provider or a model replaces both fields, so a missing one
        // becomes null instead of keeping the configured value.
        return selection is { Provider: not null } or { ModelId: not null }
            ? configured with { Runs = configured.Runs with { Provider = selection.Provider, ModelId = selection.ModelId } }
            : configured;
    }

    private ResolvedModel Resolved(IVlmProvider provider, TruncationSpec? truncation, string label)
        => new(provider, truncation, label, host.AccessOf(label));
}
