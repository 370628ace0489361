using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Messages;
using Polly;

namespace BridaVan.Models.Anthropic;

/// <summary>
/// <see cref="IVlmProvider"/> for the Anthropic Messages API (<c>/v1/messages</c>), direct or
/// through an <see cref="AnthropicEndpoint"/>. The message model is the Messages API's own shape,
/// so requests and responses go through <see cref="BridaVanJsonContext"/>.
/// </summary>
public sealed class AnthropicVlmProvider : IVlmProvider
{
    private const string ApiVersion = "2023-06-01";
    private const int DefaultMaxTokens = 8192;

    private readonly AnthropicEndpoint _endpoint;
    private readonly Lazy<IReadOnlyDictionary<string, string>> _headers;
    private readonly IVlmAuthenticationProvider? _authentication;
    private readonly ResiliencePipeline<HttpResponseMessage> _retryPipeline;
    private readonly string _providerName;

    public AnthropicVlmProvider(AnthropicVlmProviderOptions options) : this(options, "anthropic")
    {
    }

    internal AnthropicVlmProvider(AnthropicVlmProviderOptions options, string providerName)
    {
        ModelId = options.ResolveModelId();
        var edge = options.ResolveMaxImageEdge();
        ImageScaler = options.ImageScaler ?? new ContainedImageScaler(edge, edge);
        Pricing = ModelPricing.ForModel(ModelId);
        _endpoint = options.ResolveEndpoint();
        _authentication = options.AuthenticationProvider;
        // Resolved on first use, so a missing key fails the first request, not the construction.
        _headers = new(() => _authentication is null ? options.ResolveAuthHeaders() : new Dictionary<string, string>(),
            LazyThreadSafetyMode.PublicationOnly);
        _retryPipeline = options.Retry.BuildHttpPipeline();
        _providerName = providerName;
    }

    public string ModelId { get; }

    public IImageScaler ImageScaler { get; }

    public ModelPricing? Pricing { get; }

    public async Task<Message> CreateMessageAsync(CreateMessageRequest request, CancellationToken cancellationToken = default)
    {
        var body = BuildRequestBody(ModelId, request, _endpoint.BodyVersion).ToJsonString();
        var uri = _endpoint.Resolve(ModelId);

        using var response = await _retryPipeline.ExecuteAsync(async ct =>
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri) { Content = ProviderHttp.JsonContent(body) };
            if (_endpoint.BodyVersion is null)
            {
                httpRequest.Headers.Add("anthropic-version", ApiVersion);
            }

            await ProviderHttp.ApplyAuthenticationAsync(httpRequest, _headers.Value, _authentication, ct).ConfigureAwait(false);
            return await ProviderHttp.SendAsync(ProviderHttp.SharedHttpClient, httpRequest, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _authentication is not null)
            {
                await _authentication.InvalidateAsync(cancellationToken).ConfigureAwait(false);
            }

            throw ProviderHttp.MapError(response, responseBody, _providerName);
        }

        return ParseResponse(responseBody, _providerName);
    }

    /// <summary>
    /// The body of <c>POST /v1/messages</c>. Fields the API does not know (a message's stop
    /// reason and usage, a tool call's extra content and visual form) are left out; provider
    /// options are merged last, so they can override anything.
    /// </summary>
    internal static JsonObject BuildRequestBody(string modelId, CreateMessageRequest request, string? bodyVersion = null)
    {
        var context = BridaVanJsonContext.Default;
        var body = new JsonObject();
        if (bodyVersion is null)
        {
            body["model"] = modelId;
        }
        else
        {
            body["anthropic_version"] = bodyVersion;
        }

        body["max_tokens"] = request.MaxTokens ?? DefaultMaxTokens;
        var messages = new JsonArray();
        foreach (var message in EmptyTextBlocks.Strip(request.Messages))
        {
            var content = JsonSerializer.SerializeToNode(message.Content.ToList(), context.ListContentBlock)!.AsArray();
            foreach (var block in content.OfType<JsonObject>())
            {
                block.Remove("extra_content");
                block.Remove("visual_representation");
            }

            messages.Add(new JsonObject
            {
                ["role"] = JsonSerializer.SerializeToNode(message.Role, context.MessageRole),
                ["content"] = content,
            });
        }

        body["messages"] = messages;
        if (request.System is { } system)
        {
            body["system"] = system.ToString();
        }

        if (request.Tools is { Count: > 0 } tools)
        {
            body["tools"] = JsonSerializer.SerializeToNode(tools, context.IReadOnlyListToolDefinition);
        }

        if (request.ToolChoice is { } toolChoice)
        {
            body["tool_choice"] = JsonSerializer.SerializeToNode(toolChoice, context.ToolChoice);
        }

        if (request.Thinking is { } thinking)
        {
            body["thinking"] = JsonSerializer.SerializeToNode(thinking, context.ThinkingConfig);
        }

        if (request.Temperature is { } temperature)
        {
            body["temperature"] = (double)temperature;
        }

        foreach (var (key, value) in request.ProviderOptions ?? new Dictionary<string, JsonNode?>())
        {
            body[key] = value?.DeepClone();
        }

        return body;
    }

    /// <summary>The response is a message of the API's own shape; fields it has beyond the model's are ignored.</summary>
    internal static Message ParseResponse(string responseBody, string providerName)
    {
        try
        {
            return JsonSerializer.Deserialize(responseBody, BridaVanJsonContext.Default.Message)
                ?? throw new ApiException("Empty response from the messages API.", provider: providerName);
        }
        catch (JsonException ex)
        {
            throw new ApiException($"Unreadable response from the messages API: {ex.Message}", provider: providerName, responseBody: responseBody);
        }
    }
}
