using System.Diagnostics;
using BridaVan.Messages;
using BridaVan.Retry;

namespace BridaVan.Models.Google;

/// <summary>
/// Settings for <see cref="GoogleVlmProvider"/>.
/// </summary>
public sealed class GoogleVlmProviderOptions
{
    /// <summary>
    /// The Gemini API key. Required; resolving the client without it fails with a
    /// <see cref="ConfigurationException"/>.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// The endpoint base URL. Defaults to Google's Gemini Developer API
    /// (<c>https://generativelanguage.googleapis.com/v1beta</c>). Requests go to
    /// <c>{base}/models/{model}:generateContent</c>.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// The model identifier. Defaults to <c>gemini-2.5-pro</c>.
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// The target coordinate space, or <c>null</c> to use the default, a
    /// <see cref="ScaledCoordinateSpace"/> of <c>1000x1000</c>.
    /// </summary>
    public VlmCoordinateSpace? CoordinateSpace { get; set; }

    /// <summary>
    /// The longest edge to which screenshots are resized before coordinates are exchanged
    /// with the model, in pixels. Defaults to <c>1024</c>.
    /// </summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>
    /// How screenshots are scaled. Defaults to a <see cref="PatchOptimizedImageScaler"/>
    /// built from <see cref="MaxImageEdge"/> with a patch size of 28 px.
    /// </summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <summary>
    /// The retry policy for every HTTP call this provider makes. Defaults to
    /// <see cref="RetryOptions.Default"/>.
    /// </summary>
    public RetryOptions Retry { get; set; } = RetryOptions.Default;

    /// <summary>
    /// Optional per-token list prices for this provider.
    /// </summary>
    public ModelPricing? Pricing { get; set; }

    /// <summary>
    /// Accessors that apply the documented defaults at the point of use, so unset options stay null
    /// on the options object.
    /// </summary>
    internal string ResolveModelId() =>
        ModelId ?? "gemini-2.5-pro";

    internal int ResolveMaxImageEdge() => MaxImageEdge ?? 1024;

    internal Uri ResolveEndpoint(string modelId)
    {
        // {base}/models/{model}:generateContent.
        var baseUrl = (BaseUrl ?? "https://generativelanguage.googleapis.com/v1beta").TrimEnd('/');
        // Trailing slashes are trimmed first so a base of ".../v1beta/" still yields a single
        // slash before "models".
        return new Uri($"{baseUrl}/models/{modelId}:generateContent");
    }

    /// <summary>
    /// Throws rather than returning null, so a client is never built with no key.
    /// </summary>
    internal string? ResolveApiKey()
    {
        return ApiKey
            ?? throw new ConfigurationException(
                "Google API key is missing. Set GoogleVlmProviderOptions.ApiKey."
            );
    }
}

/// <summary>
/// A computer-use Vision-Language-Model on Google's Gemini API.
/// </summary>
public sealed class GoogleVlmProvider : IVlmProvider
{
    private readonly Lazy<GoogleGenerateContentClient> _client;

    /// <summary>
    /// Creates a provider.
    /// </summary>
    /// <param name="options">The provider settings; <c>null</c> uses the defaults.</param>
    /// <param name="httpClient">The HTTP client; <c>null</c> uses the shared default.</param>
    public GoogleVlmProvider(GoogleVlmProviderOptions? options = null, HttpClient? httpClient = null)
    {
        // Model, coordinate space, scaler and pricing are resolved eagerly; only the HTTP client
        // waits for first use.
        var resolved = options ?? new GoogleVlmProviderOptions();
        ModelId = resolved.ResolveModelId();
        CoordinateSpace = resolved.CoordinateSpace ?? new ScaledCoordinateSpace(1000, 1000);
        ImageScaler =
            resolved.ImageScaler
            ?? new PatchOptimizedImageScaler(resolved.ResolveMaxImageEdge(), 1568, 28);
        Pricing = resolved.Pricing;

        // Built lazily so the API key is only required once a message is sent.
        _client = new Lazy<GoogleGenerateContentClient>(
            () =>
                new GoogleGenerateContentClient(
                    resolved.ResolveEndpoint(ModelId),
                    resolved.ResolveApiKey(),
                    resolved.Retry,
                    httpClient
                )
        );
    }

    /// <inheritdoc />
    public string ModelId { get; }

    /// <inheritdoc />
    public VlmCoordinateSpace CoordinateSpace { get; }

    /// <inheritdoc />
    public IImageScaler ImageScaler { get; }

    /// <summary>
    /// Null when the provider was configured without pricing — see
    /// <see cref="GoogleVlmProviderOptions.Pricing"/>.
    /// </summary>
    public ModelPricing? Pricing { get; }

    /// <inheritdoc />
    public SystemPrompt AugmentSystemPrompt(SystemPrompt system)
    {
        Debug.Assert(system is not null);
        return new SystemPrompt { Prompt = $"{system}\n\n{CoordinateSpace.BuildPromptSection()}" };
    }

    /// <inheritdoc />
    public Task<global::BridaVan.Messages.Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // The coordinate-space section is appended only when tools are offered and a system prompt
        // exists; a request with tools but no system prompt gets no coordinate instructions.
        Debug.Assert(request is not null);
        var system = request.System;
        if (
            system is not null
            && request.Tools is { Count: > 0 }
            && AugmentSystemPrompt(system) is { } augmented
        )
        {
            // The caller's request is left unchanged; a copy carries the augmented prompt.
            request = request with { System = augmented };
        }

        // The first call builds the client, so a missing API key surfaces here as a
        // ConfigurationException.
        return _client.Value.CreateMessageAsync(request, cancellationToken);
    }
}
