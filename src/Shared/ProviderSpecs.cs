using System.Diagnostics;
using BridaVan.AppData.Models;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The runner <c>ModelSpec</c> a selection pins to, or null where it points at the runner's own
/// bridavan backend.
/// </summary>
public static class ProviderSpecs
{
    /// <summary>The spec for <paramref name="selection"/>, or null for the bridavan backend.</summary>
    public static ModelSpec? SpecOf(ProvidersConfig providers, ModelSelection selection)
    {
        // An unset provider resolves to the entry named "bridavan", which must still exist in the
        // table or the lookup throws.
        string name = selection.Provider ?? "bridavan";
        ProviderDefinition provider = providers.Find(name)
                                      ?? throw new ModelProviderMissingException(name);
        // The grid and image tuning are taken before the switch because every spec kind carries
        // them.
        TuningConfig tuning = provider.Tuning;
        string? grid = GridId(tuning.Image.CoordinateSystem);
        string providerId;
        ModelProvider providerKind;
        string? endpoint;
        string? apiKey;
        switch (provider)
        {
            // The built-in backend needs no spec; the runner uses its own.
            case BridaVanProvider:
                return null;
            case VertexProvider vertex:
                return new ModelSpec(
                    ProviderId: "vertex",
                    ModelId: selection.ModelId,
                    EndpointUrl: null,
                    ApiKey: null,
                    CoordinateSystem: grid,
                    MaxImageEdge: tuning.Image.MaxEdge,
                    NativeScreenshot: tuning.Image.NativeScreenshot)
                {
                    // Vertex authenticates with its project, location and credentials, not an endpoint and key.
                    Vertex = new VertexSpec(vertex.Project, vertex.Location, vertex.Credentials),
                    Label = RunModelRules.ByomLabel(ModelProvider.Vertex),
                };
            default:
            {
                // Every other provider is an endpoint, a key and the protocol it speaks.
                ModelProvider? kind = ProviderHosts.ProtocolOf(provider);
                // ProtocolOf answers null only for bridavan and Vertex, which the earlier cases
                // already return for, so reaching this throw means a provider kind was added
                // without a protocol mapping.
                if (kind is not { } protocol)
                {
                    throw new UnreachableException(
                        $"A provider of kind {provider.GetType().Name} has no spec.");
                }
                providerKind = protocol;
                // AirGap and Azure map only to Anthropic or OpenAI-compatible here, so "openai" is
                // sent only for an OpenAiProvider.
                providerId = ProviderIdOf(providerKind);
                endpoint = ProviderHosts.EndpointOf(provider);
                apiKey = ProviderHosts.ApiKeyOf(provider);
                break;
            }
        }
        // The endpoint and key come from whichever stored provider matched; either may be null
        // when the provider stores none.
        return new ModelSpec(
            ProviderId: providerId,
            ModelId: selection.ModelId,
            ApiKey: apiKey,
            EndpointUrl: endpoint,
            CoordinateSystem: grid,
            MaxImageEdge: tuning.Image.MaxEdge,
            NativeScreenshot: tuning.Image.NativeScreenshot)
        {
            Label = RunModelRules.ByomLabel(providerKind),
        };
    }

    /// <summary>
    /// The runner provider id a protocol serializes as.
    /// </summary>
    private static string ProviderIdOf(ModelProvider protocol) => protocol switch
    {
        ModelProvider.Anthropic => "anthropic",
        ModelProvider.OpenAI => "openai",
        _ => "openai-compatible",
    };

    /// <summary>The selector grid id a stored grid setting resolves to, or null when it offers none.</summary>
    private static string? GridId(CoordinateGrid grid) => grid switch
    {
        CoordinateGrid.Pixel => "pixel",
        CoordinateGrid.Grid1000 => "grid1000",
        CoordinateGrid.Normalized => "normalized",
        _ => null,
    };
}
