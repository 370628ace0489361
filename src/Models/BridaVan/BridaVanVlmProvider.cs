using BridaVan.Messages;
using BridaVan.Models.Anthropic;
using BridaVan.Models.OpenAI;

namespace BridaVan.Models.BridaVan;

/// <summary>
/// <see cref="IVlmProvider"/> for the BridaVan inference gateway. Claude models go through the
/// workspace's Anthropic proxy (<c>/anthropic/v1/messages</c>), Gemini models through its OpenAI
/// proxy (<c>/openai/v1/chat/completions</c>), authorized with the workspace's
/// <c>Authorization</c> header or the <see cref="BridaVanProviderOptions.AuthenticationProvider"/>.
/// </summary>
public sealed class BridaVanVlmProvider : IVlmProvider
{
    private readonly IVlmProvider _inner;

    public BridaVanVlmProvider(BridaVanProviderOptions? options = null)
    {
        options ??= new BridaVanProviderOptions();
        var modelId = options.ResolveModelId();
        var edge = options.ResolveMaxImageEdge();
        // A fixed header is resolved on each request, so missing credentials fail the first call.
        var authentication = options.AuthenticationProvider ?? IVlmAuthenticationProvider.FromDelegate(_ =>
            new ValueTask<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string> { ["Authorization"] = options.ResolveAuthorizationHeader() }));
        Backend = modelId.Contains("gemini", StringComparison.OrdinalIgnoreCase) ? BridaVanProxyBackend.Google : BridaVanProxyBackend.Anthropic;
        _inner = Backend == BridaVanProxyBackend.Anthropic
            ? new AnthropicVlmProvider(new AnthropicVlmProviderOptions
            {
                Endpoint = AnthropicEndpoint.Messages(options.ResolveMessagesEndpoint()),
                ModelId = modelId,
                ImageScaler = options.ImageScaler ?? new ContainedImageScaler(edge, edge),
                AuthenticationProvider = authentication,
                Retry = options.Retry,
            }, "bridavan")
            : new OpenAICompatibleVlmProvider(new OpenAICompatibleVlmProviderOptions
            {
                EndpointUrl = "",
                EndpointUrlResolver = () => options.ResolveChatCompletionsEndpoint().ToString(),
                ModelId = modelId,
                CoordinateSpace = new ScaledCoordinateSpace(1000, 1000),
                ImageScaler = options.ImageScaler ?? new PatchOptimizedImageScaler(edge, 1568, 28),
                AuthenticationProvider = authentication,
                Retry = options.Retry,
                HasModelList = false,
            });
    }

    internal BridaVanProxyBackend Backend { get; }

    public string ModelId => _inner.ModelId;

    public ModelPricing? Pricing => _inner.Pricing;

    public VlmCoordinateSpace CoordinateSpace => _inner.CoordinateSpace;

    public IImageScaler ImageScaler => _inner.ImageScaler;

    public SystemPrompt AugmentSystemPrompt(SystemPrompt system) => _inner.AugmentSystemPrompt(system);

    public Task<Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default) =>
        _inner.CreateMessageAsync(request, cancellationToken);
}
