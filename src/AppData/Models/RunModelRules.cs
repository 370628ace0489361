using BridaVan.Configuration;
using BridaVan.Shared;

namespace BridaVan.AppData.Models;

/// <summary>
/// Which model runs: a run on your own model needs a license or an BridaVan employee account,
/// otherwise hosted inference runs. A project part with a model of its own runs on it when the
/// entitlement allows one, and on the run's model with a notice when it doesn't.
/// </summary>
public static class RunModelRules
{
    /// <summary>The provider row hosted BridaVan inference answers under.</summary>
    public const string HubProviderLabel = "BridaVan Hub";

    /// <summary>
    /// ProviderName strips this prefix by ordinal match, so it must stay identical to the one
    /// ByomLabel prepends.
    /// </summary>
    private const string ByomPrefix = "BYOM · ";

    /// <summary>A run on your own model is allowed under a license or for an BridaVan employee.</summary>
    public static bool OwnModelAllowed(ModelEntitlement entitlement)
        => entitlement is ModelEntitlement.License or ModelEntitlement.BridaVanHubEmployee;

    /// <summary>Resolves the whole run's model.</summary>
    public static RunModelChoice ResolveRun(ModelSetup setup, ModelEntitlement entitlement)
    {
        var selection = setup.Run;

        // On inference the hosted model runs, and its context settings travel with the request.
        if (setup.RunOnInference || !OwnModelAllowed(entitlement))
        {
            // Without entitlement the setup's model id is dropped and the build's default hosted
            // model runs, even if the setup names one.
            return new RunModelChoice(
                HostedId(setup.RunOnInference ? selection.ModelId : null),
                null,
                Truncation(setup.InferenceTuning.Context));
        }

        // A null spec still yields a choice with the default hosted id but no own model and no
        // truncation, so the caller falls back to hosted inference.
        var spec = ProviderSpecs.SpecOf(setup.Providers, selection);
        return new RunModelChoice(
            BridaVanModels.Default.Id,
            spec,
            spec is null ? null : Truncation(setup.RunTuning.Context));
    }

    /// <summary>Resolves one project part's model.</summary>
    public static ModelChoice ResolveFeature(
        ModelSetup setup,
        ModelSelection? selection,
        ModelEntitlement entitlement,
        string feature)
    {
        var resolved = setup.Global.Resolve(selection);
        if (resolved == setup.Run)
            return new ModelChoice.SameAsRun();

        // The provider key "bridavan" marks hosted inference in a selection; any other provider is
        // treated as the customer's own.
        if (resolved.Provider == "bridavan")
        {
            // Hosted inference needs no entitlement, so the license entitlement alone keeps it off
            // a run that needs its own model — the BridaVan employee account may run on its own.
            return entitlement == ModelEntitlement.License && !setup.RunOnInference
                ? new ModelChoice.SameAsRun()
                : new ModelChoice.Hosted(HostedId(resolved.ModelId));
        }

        if (!OwnModelAllowed(entitlement))
        {
            // The notice is the only sign the part's own provider was overridden; the caller
            // decides where it goes.
            return new ModelChoice.SameAsRun
            {
                Notice = $"{feature}: the model is set to your own provider '{resolved.Provider}', "
                    + "which needs a license or an BridaVan employee account — using the run's model instead.",
            };
        }

        // A provider without a spec in the setup falls back to the run's model silently, with no
        // notice.
        var spec = ProviderSpecs.SpecOf(setup.Providers, resolved);
        return spec is null ? new ModelChoice.SameAsRun() : new ModelChoice.Own(spec);
    }

    /// <summary>The inference id of the hosted model — the one named, or the build's default.</summary>
    public static string HostedId(string? modelId) => BridaVanModels.Current(modelId) ?? BridaVanModels.Default.Id;

    /// <summary>The provider a model-settings row names — its display label stripped of the BYOM prefix.</summary>
    public static string ProviderName(string label)
        => label == HubProviderLabel
            ? "BridaVan Inference"
            : label.StartsWith(ByomPrefix, StringComparison.Ordinal)
                ? label[ByomPrefix.Length..]
                : label;

    /// <summary>The display label a BYOM model-settings row carries.</summary>
    public static string ByomLabel(ModelProvider provider) => ByomPrefix + provider switch
    {
        ModelProvider.Anthropic => "Anthropic",
        ModelProvider.OpenAI => "OpenAI",
        ModelProvider.OpenAICompatible => "OpenAI-compatible",
        ModelProvider.Vertex => "Vertex AI",
        _ => provider.ToString(),
    };

    /// <summary>Maps BridaVan Agent's context settings to the assistant's truncation.</summary>
    public static TruncationSpec? Truncation(ContextConfig context)
        => context.MaxInputTokens is null && context.TruncationThreshold is null
            ? null
            : new TruncationSpec(
                context.MaxInputTokens ?? TruncationDefaults.MaxInputTokens,
                context.TruncationThreshold ?? TruncationDefaults.Threshold);
}
