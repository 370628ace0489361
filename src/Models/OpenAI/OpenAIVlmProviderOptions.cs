namespace BridaVan.Models.OpenAI;

/// <summary>
/// Configuration for the <see cref="OpenAIVlmProvider"/>, usable against OpenAI itself and against
/// any OpenAI-compatible endpoint (e.g. a locally running Ollama or vLLM server) via
/// <see cref="BaseUrl"/> and <see cref="AuthenticationProvider"/>.
/// </summary>
public class OpenAIVlmProviderOptions
{
    /// <summary>
    /// The OpenAI API key.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// The base URL of the OpenAI-compatible REST API, without a trailing slash. Defaults to
    /// OpenAI's public API endpoint.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// The model identifier. Defaults to <c>gpt-5.4</c> when this is not set.
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// The coordinate space the model grounds against. OpenAI GPT image models ground
    /// <see cref="VlmCoordinateSpace.Normalized1000"/>; external open-source models
    /// such as Qwen3.5-VL use <see cref="VlmCoordinateSpace.Normalized100"/>.
    /// </summary>
    public VlmCoordinateSpace CoordinateSpace { get; set; }

    /// <summary>
    /// The maximum outbound VLM image edge in pixels, or <see langword="null"/> for the 1024 default.
    /// </summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>
    /// The image scaler to use, or <see langword="null"/> for the default pipeline scaler.
    /// </summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <summary>
    /// The retry policy for transient failures.
    /// </summary>
    public global::BridaVan.Retry.RetryOptions Retry { get; set; } = global::BridaVan.Retry.RetryOptions.Default;

    /// <summary>
    /// Optional pricing for cost estimation; null leaves <see cref="UsageReport.CostUsd"/> unset.
    /// </summary>
    public ModelPricing? Pricing { get; set; }

    /// <summary>
    /// Whether this provider discovers its model at startup via its <c>/models</c> endpoint, making
    /// the using code point a client at the provider without naming a model. <c>true</c> unless the
    /// endpoint is known to not expose a model list (e.g. Command R at Cohere).
    /// </summary>
    public bool HasModelList { get; set; } = true;

    /// <summary>
    /// Authentication sent with every request. It can refresh credentials so long-running clients
    /// continue working after the initial credential expires.
    /// </summary>
    public IVlmAuthenticationProvider? AuthenticationProvider { get; set; }

    /// <summary>
    /// Only a null ModelId falls back to the default model.
    /// </summary>
    internal string ResolveModelId() => ModelId ?? "gpt-5.4";

    internal int ResolveMaxImageEdge() => MaxImageEdge ?? 1024;

    internal virtual Uri ResolveEndpoint() => new(ResolveBaseUrl() + "/chat/completions");

    /// <summary>
    /// Throws when ApiKey is null. Otherwise returns a single header, "Authorization: Bearer "
    /// followed by the key.
    /// </summary>
    internal virtual IReadOnlyDictionary<string, string> ResolveAuthHeaders()
    {
        var apiKey = ApiKey
            ?? throw new ConfigurationException("OpenAI API key is missing. Set OpenAIVlmProviderOptions.ApiKey.");
        return new Dictionary<string, string> { ["Authorization"] = $"Bearer {apiKey}" };
    }

    private string ResolveBaseUrl() =>
        (BaseUrl ?? "https://api.openai.com/v1").TrimEnd('/');

    internal virtual Uri ResolveModelsEndpoint() => new(ResolveBaseUrl() + "/models");
}
