using BridaVan.Internal;
using BridaVan.Retry;

namespace BridaVan.Models.OpenAI;

/// <summary>
/// Options for any endpoint that speaks the OpenAI chat-completions API — OpenAI itself
/// as well as Ollama, LM Studio or other OpenAI-compatible servers.
/// </summary>
public class OpenAIVlmProviderOptions
{
    /// <summary>
    /// API key, sent as a Bearer Authorization header. Falls back to <c>OPENAI_API_KEY</c>.
    /// Not used when <see cref="AuthenticationProvider"/> is set.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Endpoint root containing the chat-completions path, default
    /// <c>https://api.openai.com/v1</c>. Use it to target an OpenAI-compatible deployment.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Target model id. Falls back to the <c>VLM_MODEL_ID</c> environment variable, then
    /// to the default model:
    /// <c>gpt-5.4</c> for OpenAI. Other OpenAI-compatible endpoints should always set
    /// this or the variable explicitly.
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// Coordinate space the endpoint uses. When null, auto-detected: open VLMs fine-tuned
    /// on screen grounding (e.g. Qwen) use an implicit 1000×1000 space, closed models
    /// speak real pixels.
    /// </summary>
    public VlmCoordinateSpace? CoordinateSpace { get; set; }

    /// <summary>
    /// Screenshot size cap for this provider in pixels, taking precedence over the
    /// <c>VLM_MAX_IMAGE_EDGE</c> environment variable when set (unset falls back to the
    /// env var, then to the provider default). Ignored when
    /// <see cref="ImageScaler"/> is set.
    /// </summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>
    /// Overrides the screenshot pre-scaling policy entirely. When null, the provider
    /// default is used: a cap of <see cref="MaxImageEdge"/>, falling back to
    /// <c>VLM_MAX_IMAGE_EDGE</c>, then <c>1568</c> px on the longest side, preserving
    /// aspect ratio.
    /// </summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <inheritdoc cref="RetryOptions"/>
    public RetryOptions Retry { get; set; } = RetryOptions.Default;

    /// <summary>
    /// Authenticates every request to the endpoint. When set, no API-key header is
    /// resolved and the provider supplies the credentials instead.
    /// </summary>
    public IVlmAuthenticationProvider? AuthenticationProvider { get; set; }

    /// <summary>
    /// Whether the endpoint serves an OpenAI-style <c>.../models</c> listing request at all.
    /// Defaults to true; set false when it does not (the provider then reports
    /// <see cref="IVlmModelCatalog.CanListModels"/> false).
    /// </summary>
    public bool HasModelList { get; set; } = true;

    /// <summary>
    /// The "gpt-5.4" default applies whatever BaseUrl points to.
    /// </summary>
    internal string ResolveModelId() => VlmProviderEnv.ResolveModelId(
        ModelId,
        "gpt-5.4");

    internal int ResolveMaxImageEdge() => VlmProviderEnv.ResolveMaxImageEdge(MaxImageEdge);

    internal virtual Uri ResolveEndpoint() =>
        new($"{ResolveBaseUrl()}/chat/completions");

    internal virtual Uri ResolveModelsEndpoint() =>
        new($"{ResolveBaseUrl()}/models");

    private string ResolveBaseUrl() =>
        (BaseUrl ?? "https://api.openai.com/v1").TrimEnd('/');

    /// <summary>
    /// This is only called when no AuthenticationProvider is set. With neither ApiKey nor
    /// OPENAI_API_KEY available, it throws ConfigurationException.
    /// </summary>
    internal virtual IReadOnlyDictionary<string, string> ResolveAuthHeaders()
    {
        var apiKey = EnvReader.ResolveOptional(ApiKey, "OPENAI_API_KEY")
            ?? throw new ConfigurationException(
                "OpenAI API key is missing. Set OpenAIVlmProviderOptions.ApiKey or the OPENAI_API_KEY environment variable.");
        return new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {apiKey}",
        };
    }
}
