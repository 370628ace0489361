using BridaVan.Retry;

namespace BridaVan.Models.Anthropic;

/// <summary>
/// Configuration for the <see cref="AnthropicVlmProvider"/>: Anthropic's Messages API, a
/// compatible server at <see cref="BaseUrl"/>, or another <see cref="Endpoint"/> (Vertex AI).
/// </summary>
public sealed class AnthropicVlmProviderOptions
{
    /// <summary>The API key, sent as <c>x-api-key</c>. Not needed with an <see cref="AuthenticationProvider"/>.</summary>
    public string? ApiKey { get; set; }

    /// <summary>The API's base URL; defaults to <c>https://api.anthropic.com</c>. Ignored when <see cref="Endpoint"/> is set.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>Where requests go; wins over <see cref="BaseUrl"/>.</summary>
    public AnthropicEndpoint? Endpoint { get; set; }

    /// <summary>The model identifier. Defaults to <c>claude-sonnet-5-5</c>.</summary>
    public string? ModelId { get; set; }

    /// <summary>The longest screenshot edge sent to the model, in pixels; defaults to 1024.</summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>How screenshots are scaled before they are sent, or null for the default.</summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <summary>Authentication sent with every request, in place of the API key.</summary>
    public IVlmAuthenticationProvider? AuthenticationProvider { get; set; }

    /// <summary>The retry policy for transient failures.</summary>
    public RetryOptions Retry { get; set; } = RetryOptions.Default;

    internal string ResolveModelId() => ModelId ?? "claude-sonnet-5-5";

    internal int ResolveMaxImageEdge() => MaxImageEdge ?? 1024;

    internal AnthropicEndpoint ResolveEndpoint() => Endpoint ?? AnthropicEndpoint.Direct(BaseUrl);

    internal IReadOnlyDictionary<string, string> ResolveAuthHeaders() => new Dictionary<string, string>
    {
        ["x-api-key"] = ApiKey
            ?? throw new ConfigurationException("Anthropic API key is missing. Set AnthropicVlmProviderOptions.ApiKey."),
    };
}
