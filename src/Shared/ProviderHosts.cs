using System;
using BridaVan.AppData.Models;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The stored provider's host and the credential it holds.
/// <para><see cref="SameHost"/> compares the Google project and location of two Vertex providers
/// and the endpoint (or, where none is stored, the kind) of any other; an bridavan provider is never
/// the same host as anything.</para>
/// </summary>
public static class ProviderHosts
{
    /// <summary>
    /// Whether <paramref name="after"/> is the same account on the same host as
    /// <paramref name="before"/>.
    /// <para>
    /// Two Vertex models on one project and location share that host whatever model each names:
    /// the model is the request's, never the project's. A different project is a different
    /// account, and shows as one.
    /// </para>
    /// </summary>
    public static bool SameHost(ProviderDefinition? before, ProviderDefinition? after)
    {
        // A null before has no host to match. An bridavan provider on either side never matches,
        // so a credential is never treated as staying with its host when one side is the built-in
        // backend.
        if (before is null || before is BridaVanProvider || after is BridaVanProvider)
            return false;
        // Vertex is judged by project and location only; endpoints are not compared for it.
        if (before is VertexProvider vertexBefore)
        {
            // A Vertex-to-other change, or the reverse, is always a different host even if neither
            // stores an endpoint.
            return after is VertexProvider vertexAfter
                && vertexBefore.Project == vertexAfter.Project
                && vertexBefore.Location == vertexAfter.Location;
        }
        // Checking after for Vertex first keeps SameEndpoint from treating a non-Vertex before and
        // a Vertex after as equal merely because both have no endpoint.
        return after is not VertexProvider && SameEndpoint(before, after);
    }

    /// <summary>
    /// The endpoint comparison: the endpoints must match, ignoring case, and where neither stores
    /// one the two must be the same kind of provider.
    /// </summary>
    private static bool SameEndpoint(ProviderDefinition? before, ProviderDefinition? after)
    {
        // after may be null here; EndpointOf then gives null and the type check below decides.
        string? endpoint = EndpointOf(after);
        // With two null endpoints the kinds must match, so two providers that both fall back to a
        // default endpoint count as one host only when they are the same kind. The null-forgiving
        // operators rely on before being non-null from SameHost; a null after then throws on
        // GetType.
        return string.Equals(EndpointOf(before), endpoint, StringComparison.OrdinalIgnoreCase)
            && (endpoint is not null || before!.GetType() == after!.GetType());
    }

    /// <summary>The stored definition's endpoint, or null where it stores none.</summary>
    public static string? EndpointOf(ProviderDefinition? definition) => definition switch
    {
        AirGapProvider airGap => airGap.Endpoint,
        AzureProvider azure => azure.Endpoint,
        OpenAiCompatibleProvider openAiCompatible => openAiCompatible.Endpoint,
        OpenAiProvider official => official.Endpoint,
        AnthropicProvider anthropic => anthropic.Endpoint,
        _ => null,
    };

    /// <summary>
    /// The key as the provider holds it, or null for a provider that stores none.
    /// </summary>
    public static string? ApiKeyOf(ProviderDefinition? definition) => definition switch
    {
        AirGapProvider airGap => airGap.ApiKey,
        AzureProvider azure => azure.ApiKey,
        OpenAiCompatibleProvider openAiCompatible => openAiCompatible.ApiKey,
        OpenAiProvider official => official.ApiKey,
        AnthropicProvider anthropic => anthropic.ApiKey,
        _ => null,
    };

    /// <summary>The protocol a definition holds an endpoint to, or null where nothing measures one.</summary>
    /// <remarks>An bridavan or Vertex provider answers null.</remarks>
    public static ModelProvider? ProtocolOf(ProviderDefinition? definition) => definition switch
    {
        AirGapProvider airGap => Of(airGap.Protocol),
        AzureProvider azure => Of(azure.Protocol),
        AnthropicProvider => ModelProvider.Anthropic,
        OpenAiProvider => ModelProvider.OpenAI,
        OpenAiCompatibleProvider => ModelProvider.OpenAICompatible,
        _ => null,
    };

    /// <summary>The model API's protocol as the stored provider's own enum reads it.</summary>
    /// <remarks>Named, not cast: the two enums do not share their numbers.</remarks>
    public static ModelProvider Of(ModelProtocol protocol) => protocol == ModelProtocol.Anthropic
        ? ModelProvider.Anthropic
        : ModelProvider.OpenAICompatible;

    /// <summary>
    /// The provider's credential: a Vertex provider's credentials, or any other provider's API key.
    /// </summary>
    public static string? CredentialOf(ProviderDefinition? definition) => definition switch
    {
        VertexProvider vertex => vertex.Credentials,
        _ => ApiKeyOf(definition),
    };

    /// <summary>Whether <paramref name="definition"/> is holding a credential of either kind.</summary>
    public static bool HasCredential(ProviderDefinition? definition) =>
        CredentialOf(definition) is { Length: > 0 };

    /// <summary>
    /// <paramref name="definition"/> with its credential removed, whatever kind it holds.
    /// </summary>
    public static ProviderDefinition WithoutCredential(ProviderDefinition definition) =>
        definition is VertexProvider vertex
            ? vertex with { Credentials = null }
            : WithApiKey(definition, null);

    /// <summary><paramref name="definition"/> with <paramref name="apiKey"/> holding its credential.</summary>
    public static ProviderDefinition WithApiKey(ProviderDefinition definition, string? apiKey) => definition switch
    {
        AirGapProvider airGap => airGap with { ApiKey = apiKey },
        AzureProvider azure => azure with { ApiKey = apiKey },
        OpenAiCompatibleProvider openAiCompatible => openAiCompatible with { ApiKey = apiKey },
        OpenAiProvider official => official with { ApiKey = apiKey },
        AnthropicProvider anthropic => anthropic with { ApiKey = apiKey },
        _ => definition,
    };

    /// <summary>
    /// <paramref name="now"/>, except that where it is not the same host as <paramref name="before"/>
    /// but still carries <paramref name="before"/>'s credential, that credential is dropped: it was
    /// the other host's and would authenticate somewhere else.
    /// </summary>
    public static ProviderDefinition KeepWithHost(ProviderDefinition now, ProviderDefinition? before) =>
        before is null || SameHost(before, now)
            ? now
            : CredentialOf(now) is { } key && key == CredentialOf(before)
                ? WithoutCredential(now)
                : now;
}
