using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>The model-list checks of <see cref="ModelProviderValidator"/> (the older 036 validator's, carried over).</summary>
public sealed partial class ModelProviderValidator
{
    // A list is read only for what it can show — the model genuinely is not there. Any other
    // answer leaves the decision to the probe.
    private static async Task<ModelProviderValidation?> CheckAnthropicListAsync(
        IVlmProvider provider, string modelId, bool official, CancellationToken cancellationToken)
    {
        try
        {
            // A provider that lists no models (IVlmModelCatalog) leaves the decision to the probe.
            if (provider is not IVlmModelCatalog { CanListModels: true } catalog)
            {
                return null;
            }

            var available = await catalog.ListModelsAsync(cancellationToken);
            // An empty list proves nothing, so it never fails the model.
            return official && available.Count > 0 && !Lists(available, modelId)
                ? new ModelProviderValidation(false, "Anthropic doesn't show a model with the id '" + modelId + "'.")
                : null;
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return new ModelProviderValidation(false, "Couldn't reach the provider: " + ex.Message, CredentialsAccepted: false);
        }
        // Rejections from the list endpoint do not speak for the image-analysis path.
        catch (ApiException)
        {
            return null;
        }
    }

    private static async Task<ModelProviderValidation?> CheckOpenAiListAsync(
        IVlmProvider provider, string modelId, CancellationToken cancellationToken)
    {
        try
        {
            // A provider that lists no models (IVlmModelCatalog) leaves the decision to the probe.
            if (provider is not IVlmModelCatalog { CanListModels: true } catalog)
            {
                return null;
            }

            var available = await catalog.ListModelsAsync(cancellationToken);
            return available.Count > 0 && !Lists(available, modelId)
                ? new ModelProviderValidation(false, "The endpoint reports no model with the id '" + modelId + "'.")
                : null;
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return new ModelProviderValidation(false, "Couldn't reach the endpoint: " + ex.Message, CredentialsAccepted: false);
        }
        catch (ApiException)
        {
            return null;
        }
    }
}
