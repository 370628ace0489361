using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Models.OpenAI;

/// <summary>
/// <see cref="IVlmProvider"/> bridge for the cloud chat-completions API. Image and
/// document inputs are converted to the OpenAI format inside
/// <see cref="OpenAIChatClient"/>, outbound screenshots are scaled per the resolved
/// <see cref="IImageScaler"/>, and open VLMs that predict coordinates on a normalized
/// grid are detected and given a matching <see cref="VlmCoordinateSpace"/>.
/// </summary>
/// <remarks>
/// Environment variable fallbacks: <c>VLM_MODEL_ID</c>, <c>VLM_MAX_IMAGE_EDGE</c>,
/// <c>OPENAI_API_KEY</c>. See also <see cref="OpenAIVlmProviderOptions"/> for configuring
/// API key, endpoint, model, coordinate space, image scaling, and retry policy.
/// </remarks>
public class OpenAIVlmProvider : IVlmProvider, IVlmModelCatalog
{
    /// <summary>
    /// Markers match as case-insensitive substrings anywhere in the model id, so "Qwen2.5-VL-7B"
    /// gets the 1000×1000 grid.
    /// </summary>
    private static readonly string[] ThousandGridModelMarkers = ["qwen", "holo", "kimi", "muse-glimmer"];

    private readonly Lazy<OpenAIChatClient> _client;
    private readonly Lazy<Uri> _modelsEndpoint;

    public OpenAIVlmProvider(OpenAIVlmProviderOptions? options = null)
        : this(options ?? new OpenAIVlmProviderOptions(), "openai")
    {
    }

    /// <summary>
    /// Model id, coordinate space, scaler and pricing are resolved here, but the client is built
    /// lazily. A missing API key therefore surfaces on the first request rather than at
    /// construction. With PublicationOnly, exceptions are not cached, so a later call tries again.
    /// </summary>
    private protected OpenAIVlmProvider(OpenAIVlmProviderOptions options, string providerName)
    {
        ModelId = options.ResolveModelId();
        CoordinateSpace = options.CoordinateSpace ?? AutoDetectCoordinateSpace(ModelId);
        ImageScaler = options.ImageScaler ?? new PatchOptimizedImageScaler(options.ResolveMaxImageEdge());
        Pricing = options.Pricing ?? ModelPricing.ForModel(ModelId);
        var authentication = options.AuthenticationProvider;
        _modelsEndpoint = new Lazy<Uri>(options.ResolveModelsEndpoint, LazyThreadSafetyMode.PublicationOnly);
        CanListModels = options.HasModelList;

        _client = new Lazy<OpenAIChatClient>(
            () => new OpenAIChatClient(
                options.ResolveEndpoint(),
                authentication is null ? options.ResolveAuthHeaders() : new Dictionary<string, string>(),
                options.Retry,
                providerName,
                authentication: authentication),
            LazyThreadSafetyMode.PublicationOnly);
    }

    public string ModelId { get; }

    public VlmCoordinateSpace CoordinateSpace { get; }

    public IImageScaler ImageScaler { get; }

    public ModelPricing Pricing { get; }

    /// <summary>
    /// Returns <paramref name="system"/> with the coordinate-space prompt section
    /// appended.
    /// </summary>
    public SystemPrompt AugmentSystemPrompt(SystemPrompt system) =>
        new() { Prompt = $"{system}\n\n{CoordinateSpace.BuildPromptSection()}" };

    private static VlmCoordinateSpace AutoDetectCoordinateSpace(string modelId)
    {
        foreach (var marker in ThousandGridModelMarkers)
        {
            if (modelId.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return new ScaledCoordinateSpace(1000, 1000);
            }
        }

        return PixelCoordinateSpace.Instance;
    }

    public Task<Message> CreateMessageAsync(
        CreateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        // The coordinate-space section is added only when there are both a system prompt and
        // tools. Without a system prompt, nothing is added.
        if (request.System is { } system && request.Tools is { Count: > 0 })
        {
            request = request with { System = AugmentSystemPrompt(system) };
        }

        return _client.Value.CreateMessageAsync(ModelId, request, cancellationToken);
    }

    public bool CanListModels { get; }

    public Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        // The check comes first, so an endpoint without a model list never resolves its models URL
        // or builds the client.
        if (!CanListModels)
        {
            throw new NotSupportedException(
                "This endpoint has no model list (OpenAIVlmProviderOptions.HasModelList is false).");
        }

        return _client.Value.ListModelsAsync(_modelsEndpoint.Value, cancellationToken);
    }
}
