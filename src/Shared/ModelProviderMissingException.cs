using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The model guard's refusal to resolve a reference: a run model or a model part naming a provider
/// the table does not define.
/// </summary>
public sealed class ModelProviderMissingException(string provider)
    : ConfigException($"The model references a provider \"{provider}\" which is not configured.")
{
    /// <summary>The provider the reference names.</summary>
    public string Provider { get; } = provider;
}
