using BridaVan.Models;
using BridaVan.Models.Anthropic;
using BridaVan.Models.BridaVan;
using BridaVan.Models.Google;
using BridaVan.Models.OpenAI;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Builds model provider instances by provider name.
/// </summary>
public static class VlmProviderFactory
{
    /// <summary>
    /// Every provider ID the factory knows.
    /// </summary>
    public static readonly IReadOnlyList<string> ProviderIds =
        ["bridavan", "anthropic", "openai", "openai-compatible", "vertex"];

    /// <summary>
    /// The provider ID of Vertex AI, which is built with <see cref="CreateVertex" />.
    /// </summary>
    public const string VertexProviderId = "vertex";

    /// <summary>
    /// Builds an BridaVan provider.
    /// </summary>
    /// <param name="workspaceId">BridaVan workspace id.</param>
    /// <param name="authorizationHeader">Raw Authorization header value.</param>
    /// <param name="inferenceEndpoint">Inference endpoint override.</param>
    /// <param name="modelId">Model id override.</param>
    /// <param name="authenticationProvider">Dynamic authentication provider.</param>
    /// <param name="token">A raw access token.</param>
    public static IVlmProvider CreateBridaVan(
        string? workspaceId = null,
        string? authorizationHeader = null,
        string? inferenceEndpoint = null,
        string? modelId = null,
        IVlmAuthenticationProvider? authenticationProvider = null,
        string? token = null)
    {
        return new BridaVanVlmProvider(
            new BridaVanProviderOptions
            {
                WorkspaceId = NullIfEmpty(workspaceId),
                AuthorizationHeader = NullIfEmpty(authorizationHeader),
                InferenceEndpoint = NullIfEmpty(inferenceEndpoint),
                ModelId = NullIfEmpty(modelId),
                AuthenticationProvider = authenticationProvider,
                Token = NullIfEmpty(token)
            }
        );
    }

    /// <summary>
    /// Builds a provider by name. For <c>anthropic</c> and <c>openai</c> the native
    /// endpoint is used unless <paramref name="endpointUrl" /> overrides it.
    /// </summary>
    public static IVlmProvider Create(
        string provider,
        string? modelId = null,
        string? apiKey = null,
        string? endpointUrl = null,
        string? coordinateSystem = null,
        int? maxImageEdge = null,
        bool nativeScreenshot = false) =>
        Build(provider, modelId, new ModelCredentials(apiKey), endpointUrl, coordinateSystem, maxImageEdge, nativeScreenshot);

    /// <summary>
    /// How a provider authenticates: a static API key, or a dynamic bearer token
    /// or header set. When a dynamic authentication is present the provider is
    /// given it alongside the key.
    /// </summary>
    public sealed record ModelCredentials(
        string? ApiKey = null,
        string? Token = null,
        IReadOnlyDictionary<string, string>? Headers = null);

    /// <summary>
    /// Like <see cref="Create" />, with credentials that may be dynamic.
    /// </summary>
    public static IVlmProvider Create(
        string provider,
        string? modelId,
        string? endpointUrl,
        ModelCredentials credentials) =>
        Build(provider, modelId, credentials, endpointUrl, null, null, false);

    private static IVlmProvider Build(
        string provider,
        string? modelId,
        ModelCredentials credentials,
        string? endpointUrl,
        string? coordinateSystem,
        int? maxImageEdge,
        bool nativeScreenshot)
    {
        // Blank values are treated as absent from here on, so an empty setting from config falls
        // back to each provider's default rather than being sent as an empty string.
        modelId = Clean(modelId);
        var apiKey = Clean(credentials.ApiKey);
        var endpoint = Clean(endpointUrl);
        // A non-empty header set takes precedence over a token; the token is used only when no
        // headers are given.
        var authentication = ResolveAuthentication(credentials.Token, credentials.Headers);
        var coordinateSpace = MapCoordinateSystem(coordinateSystem);

        // For native screenshots the scaler fits the attached image inside a target
        // that is effectively infinite, so it is delivered whole.
        IImageScaler? scaler = nativeScreenshot ? new ContainedImageScaler(int.MaxValue, int.MaxValue) : null;

        // The name is matched trimmed and case-insensitively, and an empty name selects the
        // built-in provider.
        switch (provider.Trim().ToLowerInvariant())
        {
            case "" or "bridavan":
                // Workspace and header are resolved in the provider.
                return CreateBridaVan(modelId: modelId);
            case "anthropic":
                return new AnthropicVlmProvider(
                    new AnthropicVlmProviderOptions
                    {
                        ApiKey = apiKey,
                        BaseUrl = endpoint,
                        ModelId = modelId,
                        MaxImageEdge = maxImageEdge,
                        ImageScaler = scaler,
                        AuthenticationProvider = authentication
                    }
                );
            case "openai" or "openai-compatible":
                return CreateOpenAi(provider, modelId, apiKey, endpoint,
                    new OpenAiTuning(coordinateSpace, maxImageEdge, scaler, authentication));
            // Vertex is listed in ProviderIds but cannot be built from a name alone, so the caller
            // is told which method to use instead.
            case VertexProviderId:
                throw new ArgumentException(
                    $"The '{VertexProviderId}' provider needs a project and a location; build it with {nameof(CreateVertex)}.");
            default:
                throw new ArgumentException($"Unknown model provider '{provider}'.");
        }
    }

    /// <summary>
    /// The spelling Vertex AI gives an Anthropic model, or <c>null</c> when it is spelled
    /// the same way as given. Vertex uses the hyphenated spelling (<c>claude-opus-4-6</c>)
    /// where the model name may be dot-separated (<c>claude-opus-4.6</c>).
    /// </summary>
    public static string? VertexClaudeSpelling(string? modelId)
    {
        if (!IsClaude(modelId))
        {
            return null;
        }

        // IsClaude has already ruled out null, so the null-forgiving operator is sound here.
        var trimmed = modelId!.Trim();
        // Only the model name carries the dotted version: the publisher prefix
        // (`publishers/anthropic/models/`) is dropped, and the date suffix after
        // `@` is kept as it is.
        var bare = trimmed[(trimmed.LastIndexOf('/') + 1)..];
        var date = bare.IndexOf('@');
        var name = date < 0 ? bare : bare[..date];
        var suffix = date < 0 ? "" : bare[date..];
        // For example, "claude-opus-4.6" becomes "claude-opus-4-6", and "claude-opus-4.6@v1"
        // becomes "claude-opus-4-6@v1".
        var hyphenated = name.Replace('.', '-') + suffix;

        // Null means "already in Vertex spelling", so a caller only has to act on a non-null
        // result.
        return hyphenated == trimmed ? null : hyphenated;
    }

    /// <summary>
    /// Whether <paramref name="modelId" /> names an Anthropic Claude model.
    /// </summary>
    public static bool IsClaude(string? modelId) =>
        modelId?.Contains("claude", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Builds a model hosted on Vertex AI, authenticated with Google Cloud credentials.
    /// A Claude model goes through the Anthropic API on Vertex; every other model
    /// goes through Vertex's OpenAI-compatible endpoint.
    /// </summary>
    /// <param name="modelId">The model to run.</param>
    /// <param name="projectId">The cloud project the model is served from.</param>
    /// <param name="location">The region.</param>
    /// <param name="credentialsJson">
    /// A service-account key. When absent, application-default credentials are used.
    /// </param>
    public static IVlmProvider CreateVertex(
        string modelId,
        string projectId,
        string location,
        string? credentialsJson = null,
        string? coordinateSystem = null,
        int? maxImageEdge = null,
        bool nativeScreenshot = false)
    {
        modelId = Clean(modelId);
        // A blank or whitespace-only credentials string counts as absent and falls back to
        // application-default credentials.
        IVlmAuthenticationProvider authentication = Clean(credentialsJson) is { } key
            ? GoogleCloudAuthentication.FromCredentialsJson(key)
            : GoogleCloudAuthentication.ApplicationDefault();

        var scaler = nativeScreenshot ? new ContainedImageScaler(int.MaxValue, int.MaxValue) : null;

        // The choice of route rests on the substring "claude" in any letter case, not on a
        // publisher prefix.
        if (IsClaude(modelId))
        {
            return new AnthropicVlmProvider(
                new AnthropicVlmProviderOptions
                {
                    Endpoint = AnthropicEndpoint.Vertex(Clean(projectId)!, Clean(location)!),
                    AuthenticationProvider = authentication,
                    ModelId = modelId,
                    MaxImageEdge = maxImageEdge,
                    ImageScaler = scaler
                });
        }

        var options = VertexAI.OpenAICompatibleOptions(Clean(projectId)!, Clean(location)!);
        options.AuthenticationProvider = authentication;
        options.ModelId = modelId;
        // The coordinate system is applied only on the OpenAI-compatible route; the Anthropic
        // route above takes no coordinate space.
        options.CoordinateSpace = MapCoordinateSystem(coordinateSystem);
        options.MaxImageEdge = maxImageEdge;
        options.ImageScaler = scaler;
        return new OpenAICompatibleVlmProvider(options);
    }

    private static string? Clean(string? value) => NullIfEmpty(value?.Trim());

    /// <summary>
    /// The OpenAI provider settings, passed along together so that the
    /// method does not take too many arguments.
    /// </summary>
    private readonly record struct OpenAiTuning(
        VlmCoordinateSpace CoordinateSpace,
        int? MaxImageEdge,
        IImageScaler? ImageScaler,
        IVlmAuthenticationProvider? Authentication);

    private static IVlmProvider CreateOpenAi(
        string provider,
        string? modelId,
        string? apiKey,
        string? endpoint,
        OpenAiTuning tuning)
    {
        // An OpenAI-compatible provider has no native endpoint to fall back to.
        if (provider == "openai-compatible" && endpoint == null)
        {
            throw new ArgumentException(
                $"The '{provider}' provider requires an endpoint URL.");
        }

        // A custom endpoint with no key gets the placeholder key, so a local server works without
        // one. With no endpoint and no key, the key stays null for the native client to resolve.
        var key = apiKey ?? (endpoint != null ? NoKeyRequired : null);

        // A base URL ending in /chat/completions is used verbatim (the portal's
        // and OpenRouter's copy-paste URLs); anything else is a root to expand.
        var chatUrl = endpoint?.TrimEnd('/').EndsWith("/chat/completions", StringComparison.Ordinal) == true;

        // For example, ".../v1/chat/completions/" matches after the trailing slash is trimmed, but
        // ".../v1" is expanded as a base URL.
        return chatUrl
            ? new OpenAICompatibleVlmProvider(
                new OpenAICompatibleVlmProviderOptions
                {
                    EndpointUrl = endpoint!,
                    ModelId = modelId,
                    ApiKey = key,
                    CoordinateSpace = tuning.CoordinateSpace,
                    MaxImageEdge = tuning.MaxImageEdge,
                    ImageScaler = tuning.ImageScaler,
                    AuthenticationProvider = tuning.Authentication
                }
            )
            : new OpenAIVlmProvider(
                new OpenAIVlmProviderOptions
                {
                    ApiKey = key,
                    BaseUrl = endpoint,
                    ModelId = modelId,
                    CoordinateSpace = tuning.CoordinateSpace,
                    MaxImageEdge = tuning.MaxImageEdge,
                    ImageScaler = tuning.ImageScaler,
                    AuthenticationProvider = tuning.Authentication
                }
            );
    }

    /// <summary>
    /// Resolves model credentials into the VLM authentication abstraction.
    /// </summary>
    public static IVlmAuthenticationProvider? ResolveAuthentication(
        string? authToken, IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is { Count: > 0 })
        {
            // The header set is handed to the model gateway verbatim.
            var fixedHeaders = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);

            // The same fixed set is returned on every request; nothing is refreshed.
            return IVlmAuthenticationProvider.FromDelegate(
                _ => ValueTask.FromResult<IReadOnlyDictionary<string, string>>(fixedHeaders));
        }

        var token = Clean(authToken);
        // The token is captured once and served unchanged on every call.
        return token is null ? null : IVlmAuthenticationProvider.Bearer(_ => ValueTask.FromResult(token));
    }

    private static VlmCoordinateSpace MapCoordinateSystem(string? coordinateSystem) =>
        NullIfEmpty(coordinateSystem?.Trim().ToLowerInvariant()) switch
        {
            null or "auto" => null,
            "pixel" => PixelCoordinateSpace.Instance,
            "grid1000" => new ScaledCoordinateSpace(1000, 1000),
            "normalized" => NormalizedCoordinateSpace.Instance,
            var unknown => throw new ArgumentException($"Unknown coordinate system '{unknown}'.")
        };

    // The key that satisfies the client for local OpenAI-compatible servers. It
    // only applies when a custom endpoint is in use.
    private const string NoKeyRequired = "sk-no-key-required";

    private static string? NullIfEmpty(string? value)
    {
        // Whitespace is kept here; callers that want blank values dropped go through Clean.
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
