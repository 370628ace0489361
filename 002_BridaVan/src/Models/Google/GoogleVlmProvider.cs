using BridaVan.Internal;
using BridaVan.Messages;
using BridaVan.Models.OpenAI;
using BridaVan.Pricing;
using BridaVan.Retry;
using BridaVan.Validation;

namespace BridaVan.Models.Google;

// Options for <see cref="GoogleVlmProvider"/> (Google Gemini). Initialized with environment
// defaults (`GOOGLE_API_KEY`).
public sealed class GoogleVlmProviderOptions
{
    public string? ApiKey { get; set; }

    /// <summary>
    /// Base URL of the Gemini API (without the model action). The default targets the official
    /// Gemini API.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Model id (e.g. "gemini-2.5-pro"). When unset, the model id is resolved from the environment,
    /// falling back to "gemini-2.5-pro".
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// The coordinate space coordinates are emitted and returned in. Null defaults to
    /// <see cref="ScaledCoordinateSpace"/> 1000×1000.
    /// </summary>
    public VlmCoordinateSpace? CoordinateSpace { get; set; }

    /// <summary>
    /// Longest edge of images sent to the model, in pixels; larger images are downscaled
    /// proportionally (never upscaled). Ignored when <see cref="ImageScaler"/> is set.
    /// </summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>
    /// Cost-aware image scaling strategy. Overrides <see cref="MaxImageEdge"/>.
    /// </summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <summary>
    /// Retry behaviour on transient errors.
    /// </summary>
    public RetryOptions Retry { get; set; } = RetryOptions.Default;

    /// <summary>
    /// The fallback model is used only when neither the option nor the environment supplies one.
    /// </summary>
    internal string ResolveModelId() => VlmProviderEnv.ResolveModelId(ModelId, "gemini-2.5-pro");

    internal int ResolveMaxImageEdge() => VlmProviderEnv.ResolveMaxImageEdge(MaxImageEdge);

    // The API version is part of the base URL, so the endpoint is built as
    // `{base}/models/{model}:generateContent`.
    internal Uri ResolveEndpoint(string modelId) =>
        new($"{(BaseUrl ?? "https://generativelanguage.googleapis.com/v1beta").TrimEnd('/')}/models/{modelId}:generateContent");

    // GEMINI_API_KEY is accepted as an alias of GOOGLE_API_KEY.
    internal string ResolveApiKey() =>
        ApiKey
        ?? EnvReader.Get("GOOGLE_API_KEY")
        ?? EnvReader.Get("GEMINI_API_KEY")
        ?? throw new ConfigurationException(
            $"Google API key is missing. Set {nameof(GoogleVlmProviderOptions)}.{nameof(ApiKey)} " +
            "or the GOOGLE_API_KEY (or GEMINI_API_KEY) environment variable.");
}

// VLM provider for Google Gemini models. Enables BridaVan to solve computer-use tasks with Gemini
// as the underlying model.
public sealed class GoogleVlmProvider : IVlmProvider
{
    private readonly Lazy<GoogleGenerateContentClient> _client;

    public GoogleVlmProvider(
        GoogleVlmProviderOptions? options = null,
        HttpClient? httpClient = null)
    {
        var resolved = options ?? new GoogleVlmProviderOptions();
        ModelId = resolved.ResolveModelId();
        CoordinateSpace = resolved.CoordinateSpace ?? new ScaledCoordinateSpace(width: 1000, height: 1000);

        // A supplied scaler replaces the built-in one completely, so MaxImageEdge has no effect
        // then.
        ImageScaler = resolved.ImageScaler
                      ?? new PatchOptimizedImageScaler(
                          maxImageEdgeLimit: resolved.ResolveMaxImageEdge(),
                          maxImageEdgeNoDownsize: 1568,
                          multiplier: 28);

        Pricing = ModelPricing.ForModel(ModelId);

        // The client is created lazily, so a missing API key raises ConfigurationException on the
        // first request, not in the constructor. The provider's model, pricing and scaler stay
        // usable without a key.
        _client = new Lazy<GoogleGenerateContentClient>(
            () => new GoogleGenerateContentClient(
                resolved.ResolveEndpoint(ModelId),
                resolved.ResolveApiKey(),
                resolved.Retry,
                httpClient));
    }

    public string ModelId { get; }

    public VlmCoordinateSpace CoordinateSpace { get; }

    public IImageScaler ImageScaler { get; }

    public ModelPricing Pricing { get; }

    /// <summary>
    /// The coordinate section is added after a blank line. The result is a new SystemPrompt; the
    /// given one is not changed.
    /// </summary>
    public SystemPrompt AugmentSystemPrompt(SystemPrompt system) =>
        new() { Prompt = system + "\n\n" + CoordinateSpace.BuildPromptSection() };

    public Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        // The coordinate-space section is appended only when tools are present.
        if (request.System is { } baseSystem && request.Tools is { Count: > 0 })
        {
            // `with` produces a copy, so the caller's request keeps its original System value.
            request = request with { System = AugmentSystemPrompt(baseSystem) };
        }

        return _client.Value.CreateMessageAsync(request, cancellationToken);
    }
}
