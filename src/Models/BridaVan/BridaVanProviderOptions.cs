using System.Net.Http.Headers;
using BridaVan.Messages;
using BridaVan.Retry;

namespace BridaVan.Models.BridaVan;
/// <summary>
/// Settings for the BridaVan-hosted providers.
/// <para>
/// The gateway reaches the model vendors through workspace proxies: Anthropic's
/// <c>/anthropic/v1/messages</c> and OpenAI's <c>/openai/v1/chat/completions</c>.
/// The host and credentials differ per environment, so every aspect is overridable here.
/// </para>
/// </summary>
public sealed class BridaVanProviderOptions
{
    /// <summary>
    /// The default BridaVan inference gateway host.
    /// </summary>
    public const string DefaultInferenceEndpoint = "https://inference.gateway.example";

    /// <summary>
    /// The BridaVan workspace id. Required; resolving an endpoint without it fails with a
    /// <see cref="ConfigurationException"/>.
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// The token the <c>Authorization: Basic</c> header value is derived from. Ignored
    /// when <see cref="AuthorizationHeader"/> is set.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// The complete <c>Authorization</c> header value. Takes precedence over
    /// <see cref="Token"/>.
    /// </summary>
    public string? AuthorizationHeader { get; set; }

    /// <summary>
    /// The gateway host. Defaults to <see cref="DefaultInferenceEndpoint"/>.
    /// </summary>
    public string? InferenceEndpoint { get; set; }

    /// <summary>
    /// The model identifier. Defaults to <c>claude-sonnet-5-5</c>.
    /// </summary>
    public string? ModelId { get; set; }

    /// <summary>
    /// The longest edge to which screenshots are resized before coordinates are exchanged
    /// with the model, in pixels. Defaults to <c>1024</c>.
    /// </summary>
    public int? MaxImageEdge { get; set; }

    /// <summary>
    /// How screenshots are scaled before they are sent to the model.
    /// </summary>
    public IImageScaler? ImageScaler { get; set; }

    /// <summary>
    /// Credentials attached as a client-side HTTP pipeline interceptor. When set,
    /// <see cref="ValidateCredentials"/> does not require an authorization header.
    /// </summary>
    public IVlmAuthenticationProvider? AuthenticationProvider { get; set; }

    /// <summary>
    /// The retry policy for every HTTP call. Defaults to
    /// <see cref="RetryOptions.Default"/>.
    /// </summary>
    public RetryOptions Retry { get; set; } = RetryOptions.Default;

    /// <summary>
    /// Eagerly validate proxy URL and transport credentials while options are being configured.
    /// Useful for hosts with provider-specific settings where the provider is constructed later.
    /// </summary>
    public void ValidateCredentials()
    {
        // The proxy URL is always checked; the authorization header is checked only when no
        // authentication provider supplies credentials.
        _ = ResolveProxyBaseUrl();
        if (AuthenticationProvider is null)
        {
            _ = ResolveAuthorizationHeader();
        }
    }

    internal string ResolveModelId() => ModelId ?? "claude-sonnet-5-5";

    internal int ResolveMaxImageEdge() => MaxImageEdge ?? 1024;

    internal Uri ResolveMessagesEndpoint() => new($"{ResolveProxyBaseUrl()}/anthropic/v1/messages");

    internal Uri ResolveChatCompletionsEndpoint() =>
        new($"{ResolveProxyBaseUrl()}/openai/v1/chat/completions");

    private string ResolveProxyBaseUrl()
    {
        // Trailing slashes are trimmed so the joined path has single slashes.
        var inferenceEndpoint = (InferenceEndpoint ?? DefaultInferenceEndpoint).TrimEnd('/');
        // The workspace id is inserted as given, without escaping or trimming.
        var workspaceId =
            WorkspaceId
            ?? throw new ConfigurationException(
                "BridaVan workspace id is missing. Set BridaVanProviderOptions.WorkspaceId (see https://hub.gateway.example)."
            );

        return $"{inferenceEndpoint}/api/v1/workspaces/{workspaceId}/proxy";
    }

    /// <summary>
    /// A set AuthorizationHeader is used verbatim; otherwise the token's UTF-8 bytes are
    /// Base64-encoded after "Basic ". The token exception fires only when both values are null.
    /// </summary>
    internal string ResolveAuthorizationHeader() =>
        AuthorizationHeader
        ?? "Basic "
            + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(
                    Token
                        ?? throw new ConfigurationException(
                            "BridaVan token is missing. Set BridaVanProviderOptions.Token or BridaVanProviderOptions.AuthorizationHeader (see https://hub.gateway.example)."
                        )
                )
            );
}
