namespace BridaVan.Models.OpenAI;

/// <summary>
/// Configuration for the <see cref="OpenAICompatibleVlmProvider"/>: an OpenAI-compatible
/// chat-completions server reached at a full endpoint URL (e.g. ".../v1/chat/completions").
/// The API key is optional; without one, <see cref="OpenAIVlmProviderOptions.AuthenticationProvider"/>
/// or no authentication is used.
/// </summary>
public sealed class OpenAICompatibleVlmProviderOptions : OpenAIVlmProviderOptions
{
    /// <summary>The full chat-completions URL, used verbatim.</summary>
    public required string EndpointUrl { get; set; }

    /// <summary>Computes the endpoint URL when the provider is first used; wins over <see cref="EndpointUrl"/>.</summary>
    public Func<string>? EndpointUrlResolver { get; set; }

    private string ResolveEndpointUrl()
    {
        var url = EndpointUrlResolver?.Invoke() ?? EndpointUrl;
        return string.IsNullOrWhiteSpace(url)
            ? throw new ConfigurationException("The endpoint URL is missing. Set OpenAICompatibleVlmProviderOptions.EndpointUrl.")
            : url;
    }

    internal override Uri ResolveEndpoint() => new(ResolveEndpointUrl());

    internal override IReadOnlyDictionary<string, string> ResolveAuthHeaders() =>
        ApiKey is null ? new Dictionary<string, string>() : base.ResolveAuthHeaders();

    /// <summary>The models list sits beside chat/completions: ".../v1/chat/completions" lists at ".../v1/models".</summary>
    internal override Uri ResolveModelsEndpoint()
    {
        var url = ResolveEndpointUrl().TrimEnd('/');
        const string chat = "/chat/completions";
        return new((url.EndsWith(chat, StringComparison.Ordinal) ? url[..^chat.Length] : url) + "/models");
    }
}
