using BridaVan.Models;
using BridaVan.Models.Anthropic;
using BridaVan.Models.BridaVan;
using BridaVan.Models.Google;
using BridaVan.Models.OpenAI;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Builds the <see cref="IVlmProvider" /> for a runner node's model configuration from plain wire strings.
/// A thin static factory classifies the configuration into the provider types; the concrete types stay
/// internal to the model-provider projects.
/// </summary>
public static class VlmProviderFactory
{
    /// <summary>Credentials an external model provider needs.</summary>
    /// <param name="ApiKey">Sent in the provider's own credential header.</param>
    /// <param name="Token">Sent as <c>Authorization: Bearer …</c>.</param>
    /// <param name="Headers">Sent as ready-made request headers.</param>
    public sealed record ModelCredentials(
        string? ApiKey = null,
        string? Token = null,
        IReadOnlyDictionary<string, string>? Headers = null);

    /// <summary>Provider identifiers accepted by the node contract.</summary>
    public static readonly IReadOnlyList<string> ProviderIds = ["bridavan", "anthropic", "openai", "openai-compatible", "vertex"];

    /// <summary>The BridaVan provider variant, with the optional workspace, endpoint and authentication settings.
    /// <paramref name="image" /> supplies the image edge ceiling and the native-screenshot mode.</summary>
    public static IVlmProvider CreateBridaVan(
        string? workspaceId = null,
        string? authorizationHeader = null,
        string? inferenceEndpoint = null,
        string? modelId = null,
        IVlmAuthenticationProvider? authenticationProvider = null,
        string? token = null,
        ImageConfig? image = null) => new BridaVanVlmProvider(new BridaVanProviderOptions
        {
            WorkspaceId = NullIfEmpty(workspaceId),
            AuthorizationHeader = NullIfEmpty(authorizationHeader),
            InferenceEndpoint = NullIfEmpty(inferenceEndpoint),
            ModelId = NullIfEmpty(modelId),
            AuthenticationProvider = authenticationProvider,
            Token = NullIfEmpty(token),
            MaxImageEdge = image?.MaxEdge,
            ImageScaler = NativeScaler(image?.NativeScreenshot ?? false)
        });

    /// <summary>Builds a provider from its <paramref name="provider">provider</paramref> name and the connection
    /// fields the node contract carries.</summary>
    public static IVlmProvider Create(
        string provider,
        string? modelId = null,
        string? apiKey = null,
        string? endpointUrl = null,
        string? coordinateSystem = null,
        int? maxImageEdge = null,
        bool nativeScreenshot = false) => Build(
        provider, modelId, new ModelCredentials(ApiKey: apiKey), endpointUrl, coordinateSystem,
        maxImageEdge, nativeScreenshot);

    /// <summary>
    /// Builds a provider from the validation configuration shape — <paramref name="modelId" />,
    /// bare <paramref name="endpointUrl" /> and separate <paramref name="credentials" />.
    /// </summary>
    public static IVlmProvider Create(
        string provider,
        string modelId,
        string? endpointUrl,
        ModelCredentials credentials,
        int? maxImageEdge = null) => Build(
        provider, modelId, credentials, endpointUrl, coordinateSystem: null, maxImageEdge, nativeScreenshot: false);

    private static IVlmProvider Build(
        string provider,
        string? modelId,
        ModelCredentials credentials,
        string? endpointUrl,
        string? coordinateSystem,
        int? maxImageEdge,
        bool nativeScreenshot)
    {
        // Node wire fields arrive as empty strings when unset, so every input is trimmed and
        // collapsed to null before any provider sees it.
        modelId = Clean(modelId);
        var apiKey = Clean(credentials.ApiKey);
        var endpoint = Clean(endpointUrl);
        // Resolved once here even though the BridaVan branch ignores it; an unknown provider still
        // throws only after this and the coordinate mapping run.
        var authentication = ResolveAuthentication(credentials.Token, credentials.Headers);
        // Mapped before the provider switch, so an unknown coordinate system throws even for
        // providers that never use it.
        var space = MapCoordinateSystem(coordinateSystem);
        var scaler = NativeScaler(nativeScreenshot);

        // The switch compares the trimmed, lower-cased name, so " OpenAI " matches "openai".
        switch (provider.Trim().ToLowerInvariant())
        {
            // An empty provider name selects the BridaVan provider.
            case "":
            case "bridavan":
                // Only the model id is passed on; the key, endpoint, credentials, coordinate
                // system, image ceiling and native-screenshot flag are dropped for this provider.
                return CreateBridaVan(modelId: modelId);
            case "anthropic":
                return new AnthropicVlmProvider(new AnthropicVlmProviderOptions
                {
                    ApiKey = apiKey,
                    BaseUrl = endpoint,
                    ModelId = modelId,
                    MaxImageEdge = maxImageEdge,
                    ImageScaler = scaler,
                    AuthenticationProvider = authentication
                });
            case "openai":
            case "openai-compatible":
                // The raw provider string is passed on, so the "openai-compatible" endpoint check
                // inside only fires for an exact lower-case, untrimmed match.
                return CreateOpenAi(provider, modelId, apiKey, endpoint,
                    new OpenAiTuning(space, maxImageEdge, scaler, authentication));
            // Vertex is rejected here because this path carries no project or location.
            case VertexProviderId:
                throw new ArgumentException(
                    "The 'vertex' provider needs a project and a location; build it with CreateVertex.");
            default:
                throw new ArgumentException($"Unknown model provider '{provider}'.");
        }
    }

    /// <summary>Provider id for Vertex AI — its connection names a project and a location rather than an
    /// endpoint URL.</summary>
    public const string VertexProviderId = "vertex";

    /// <summary>
    /// Builds a Vertex AI provider. Claude models go through the Anthropic adapter, every other model through
    /// the OpenAI-compatible adapter; both authenticate with a Google credential.
    /// <paramref name="credentialsJson" /> null = Application Default Credentials.
    /// <paramref name="modelId" /> is a Vertex spelling (see <see cref="VertexClaudeSpelling" />).
    /// The coordinate-grid setting applies to the OpenAI-compatible adapter.
    /// </summary>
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
        // A blank credentials string counts as absent and falls back to Application Default
        // Credentials.
        IVlmAuthenticationProvider authentication = Clean(credentialsJson) is { } json
            ? GoogleCloudAuthentication.FromCredentialsJson(json)
            : GoogleCloudAuthentication.ApplicationDefault();
        // Same unlimited-ceiling scaler as NativeScaler: native mode keeps the screenshot at its
        // captured size.
        var scaler = nativeScreenshot ? new ContainedImageScaler(int.MaxValue, int.MaxValue) : null;
        // Routing is by family name only, so any id containing "claude" goes through the Anthropic
        // adapter.
        if (IsClaude(modelId))
            return new AnthropicVlmProvider(new AnthropicVlmProviderOptions
            {
                Endpoint = AnthropicEndpoint.Vertex(Clean(projectId), Clean(location)),
                AuthenticationProvider = authentication,
                ModelId = modelId,
                MaxImageEdge = maxImageEdge,
                ImageScaler = scaler
            });
        // The project and location are cleaned, so blank values reach the endpoint builder as
        // null.
        var options = VertexAI.OpenAICompatibleOptions(Clean(projectId), Clean(location));
        options.AuthenticationProvider = authentication;
        options.ModelId = modelId;
        // The coordinate grid is applied only on this branch; the Claude branch above never reads
        // it.
        options.CoordinateSpace = MapCoordinateSystem(coordinateSystem);
        options.MaxImageEdge = maxImageEdge;
        options.ImageScaler = scaler;
        return new OpenAICompatibleVlmProvider(options);
    }

    /// <summary>The spelling Vertex AI expects for a Claude model id — the leaf name with dots in the version
    /// replaced by dashes, keeping any "@" release suffix — or null when the id is not a Claude id or needs no
    /// change.</summary>
    public static string? VertexClaudeSpelling(string modelId)
    {
        // Non-Claude ids, including null-free but non-matching ones, need no respelling.
        if (!IsClaude(modelId))
            return null;
        var trimmed = modelId.Trim();
        // The leaf name: any path prefix is dropped before converting.
        var name = trimmed[(trimmed.LastIndexOf('/') + 1)..];
        var at = name.IndexOf('@');
        // Only the part before "@" is converted: "claude-3.5-sonnet@20240620" becomes
        // "claude-3-5-sonnet@20240620".
        var converted = (at < 0 ? name : name[..at]).Replace('.', '-') + (at < 0 ? "" : name[at..]);
        // Returning null when nothing changed lets callers tell an already-valid spelling apart
        // from one that needs rewriting.
        return converted != trimmed ? converted : null;
    }

    /// <summary>
    /// True when a model id names a Claude model. Detected by family name instead of a literal id so new model
    /// versions need no code change.
    /// </summary>
    public static bool IsClaude(string? modelId) =>
        modelId?.Contains("claude", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Non-empty trimmed value, else null — node wire fields default to empty strings.</summary>
    private static string? Clean(string? value) => NullIfEmpty(value?.Trim());

    /// <summary>
    /// Turns node credentials into a provider request-authentication strategy (or null for anonymous access).
    /// Headers win over a token; they are copied into a case-insensitive dictionary so the strategy is
    /// unaffected by later changes to the caller's dictionary.
    /// </summary>
    public static IVlmAuthenticationProvider? ResolveAuthentication(string? authToken, IReadOnlyDictionary<string, string>? headers)
    {
        // A non-empty header set takes precedence, and the token is then ignored entirely.
        if (headers is { Count: > 0 })
        {
            // Case-insensitive keys mean headers differing only in case collapse; a duplicate such
            // as "Authorization" and "authorization" throws here.
            var fixedHeaders = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
            return IVlmAuthenticationProvider.FromDelegate(_ =>
                new ValueTask<IReadOnlyDictionary<string, string>>(fixedHeaders));
        }

        // A blank token means anonymous access rather than an empty bearer value.
        if (Clean(authToken) is not { } token)
            return null;
        return IVlmAuthenticationProvider.Bearer(_ => new ValueTask<string>(token));
    }

    /// <summary>Builds the OpenAI or OpenAI-compatible provider. 'openai-compatible' requires an endpoint; when an
    /// endpoint is given without a key, a placeholder key is sent. An endpoint ending in <c>/chat/completions</c> is
    /// used verbatim by the compatible provider; otherwise the endpoint is the OpenAI provider's base URL.
    /// <paramref name="tuning" /> bundles the coordinate space, image ceiling, scaler and authentication.</summary>
    private static IVlmProvider CreateOpenAi(string provider, string? modelId, string? apiKey, string? endpoint, OpenAiTuning tuning)
    {
        if (provider == "openai-compatible" && endpoint is null)
            throw new ArgumentException("The 'openai-compatible' provider requires an endpoint URL.");
        // A supplied key always wins; with neither key nor endpoint the key stays null.
        var key = apiKey ?? (endpoint is not null ? "sk-no-key-required" : null);
        // Trailing slashes are ignored for the check, but the endpoint is still used with them.
        if (endpoint?.TrimEnd('/').EndsWith("/chat/completions", StringComparison.Ordinal) == true)
            return new OpenAICompatibleVlmProvider(new OpenAICompatibleVlmProviderOptions
            {
                // Used verbatim as the full request URL.
                EndpointUrl = endpoint,
                ModelId = modelId,
                ApiKey = key,
                CoordinateSpace = tuning.CoordinateSpace,
                MaxImageEdge = tuning.MaxImageEdge,
                ImageScaler = tuning.ImageScaler,
                AuthenticationProvider = tuning.Authentication
            });
        // Without an endpoint this reaches the OpenAI provider with a null base URL.
        return new OpenAIVlmProvider(new OpenAIVlmProviderOptions
        {
            ApiKey = key,
            BaseUrl = endpoint,
            ModelId = modelId,
            CoordinateSpace = tuning.CoordinateSpace,
            MaxImageEdge = tuning.MaxImageEdge,
            ImageScaler = tuning.ImageScaler,
            AuthenticationProvider = tuning.Authentication
        });
    }

    /// <summary>In native mode a scaler with an unlimited ceiling, leaving the native size in force; otherwise
    /// null.</summary>
    private static IImageScaler? NativeScaler(bool nativeScreenshot) =>
        nativeScreenshot ? new ContainedImageScaler(int.MaxValue, int.MaxValue) : null;

    /// <summary>Maps the node's coordinate-system setting to a provider coordinate space; empty or <c>auto</c>
    /// gives null, leaving the model's default.</summary>
    private static VlmCoordinateSpace? MapCoordinateSystem(string? coordinateSystem) => NullIfEmpty(coordinateSystem?.Trim().ToLowerInvariant()) switch
    {
        null or "auto" => null,
        "pixel" => PixelCoordinateSpace.Instance,
        "grid1000" => new ScaledCoordinateSpace(1000, 1000),
        "normalized" => NormalizedCoordinateSpace.Instance,
        var unknown => throw new ArgumentException($"Unknown coordinate system '{unknown}'.")
    };

    /// <summary>
    /// Whitespace is not removed here; callers trim first where that matters.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private readonly record struct OpenAiTuning(
        VlmCoordinateSpace? CoordinateSpace,
        int? MaxImageEdge,
        IImageScaler? ImageScaler,
        IVlmAuthenticationProvider? Authentication);
}
