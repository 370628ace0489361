using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Models;

/// <summary>
/// Cross-cutting HTTP wire knowledge shared by every provider: the single
/// process-wide <see cref="System.Net.Http.HttpClient"/>, the standard
/// headers, and the response-status contract. Provider-specific request and
/// response shapes stay in the clients; this file only holds what is genuinely
/// identical across them.
/// </summary>
internal static class ProviderHttp
{
    private const string JsonMediaType = "application/json";

    /// <summary>
    /// The shared client's own timeout is infinite, so this per-send limit is the only time cap on
    /// a request.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);

    private static readonly MediaTypeWithQualityHeaderValue AcceptJson = new("application/json");

    internal static ProductInfoHeaderValue UserAgent => App.AppVersion.UserAgent;

    /// <summary>
    /// One client for the whole process. A per-request or per-client
    /// <see cref="System.Net.Http.HttpClient"/> cannot reuse connections and
    /// exhausts local ports. <c>PooledConnectionLifetime</c> makes pooled
    /// connections recycle so DNS changes are still picked up.
    /// </summary>
    internal static HttpClient SharedHttpClient { get; } = App.Http.AppHttp.Client()
        .WithHandler(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }, disposeHandler: true)
        .WithTimeout(Timeout.InfiniteTimeSpan)
        .Build();

    internal static StringContent JsonContent(string json)
        => new(json, Encoding.UTF8, new MediaTypeHeaderValue(JsonMediaType));

    /// <remarks>
    /// The timeout is applied per send, so every call gets a full
    /// five minutes of its own.
    /// </remarks>
    /// <summary>
    /// Sends a request with the standard headers applied and a fresh timeout
    /// linked to the caller's cancellation.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(
        HttpClient httpClient,
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Caller-set or client-default User-Agent and Accept values win; the standard ones are
        // added only when neither is present.
        ApplyStandardHeaders(httpClient, request);

        // Linking means the send stops on the caller's cancellation or after RequestTimeout,
        // whichever comes first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(RequestTimeout);

        // ResponseContentRead makes the send finish only after the whole body is buffered, so the
        // timeout also covers the body download. It also means the content stays readable after
        // the token source is disposed.
        return await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseContentRead,
            timeoutSource.Token).ConfigureAwait(false);
    }

    /// <remarks>
    /// <c>Remove</c> is load-bearing: a provider option may target a header the client
    /// itself owns, and <c>TryAddWithoutValidation</c> alone would leave both behind.
    /// </remarks>
    /// <summary>
    /// Writes provider authentication onto the request, replacing any same-named
    /// header the client or caller already set.
    /// </summary>
    internal static async ValueTask ApplyAuthenticationAsync(
        HttpRequestMessage request,
        IReadOnlyDictionary<string, string>? staticHeaders,
        IVlmAuthenticationProvider? authentication,
        CancellationToken cancellationToken)
    {
        // When an authentication provider is given, static headers are ignored rather than merged.
        var headers = authentication is null
            ? staticHeaders
            : await authentication.GetHeadersAsync(cancellationToken).ConfigureAwait(false);

        // Callers must pass either staticHeaders or authentication, because the chosen set is used
        // without a null check.
        foreach (var (name, value) in headers!)
        {
            _ = request.Headers.Remove(name);
            // Skipping validation lets credential values with unusual characters through
            // unchanged. The boolean result is discarded.
            _ = request.Headers.TryAddWithoutValidation(name, value);
        }
    }

    internal static void ApplyStandardHeaders(HttpClient httpClient, HttpRequestMessage request)
    {
        if (!Has(httpClient, request, "User-Agent"))
            request.Headers.UserAgent.Add(UserAgent);
        if (!Has(httpClient, request, "Accept"))
            request.Headers.Accept.Add(AcceptJson);
    }

    /// <summary>
    /// Client defaults are checked too because HttpClient adds DefaultRequestHeaders to each
    /// request at send time, so adding here would duplicate them.
    /// </summary>
    private static bool Has(HttpClient httpClient, HttpRequestMessage request, string name)
        => request.Headers.Contains(name) || httpClient.DefaultRequestHeaders.Contains(name);

    /// <summary>
    /// Parses one page of the <c>GET /v1/models</c> response, dropping any entry
    /// whose id is not a string rather than failing the whole call.
    /// </summary>
    internal static ModelListPage ParseModelList(string responseBody, string providerName)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(responseBody);
        }
        catch (JsonException ex)
        {
            throw new ApiException("The model list is not JSON.", provider: providerName, responseBody: responseBody, innerException: ex);
        }

        // A body of the JSON literal null parses to a null root and is rejected here as well.
        if (root?["data"] is not JsonArray data)
            throw new ApiException("The answer is not a model list (no \"data\" array).", provider: providerName, responseBody: responseBody);

        // Entries that are null, lack an id, or have a non-string id are skipped. Page order and
        // duplicates are kept.
        var ids = data.Select(entry => entry?["id"]?.GetValueKind() == JsonValueKind.String ? entry["id"]!.GetValue<string>() : null).OfType<string>().ToList();
        // Only a JSON true counts, so a missing, null or string value ends paging.
        var hasMore = root["has_more"]?.GetValueKind() == JsonValueKind.True;
        var lastId = root["last_id"]?.GetValueKind() == JsonValueKind.String ? root["last_id"]!.GetValue<string>() : null;

        return new ModelListPage(ids, hasMore, lastId);
    }

    internal static ApiException MapError(HttpResponseMessage response, string responseBody, string providerName)
    {
        var statusCode = response.StatusCode;
        // For example, "The OpenAI API returned 429 TooManyRequests." Unknown provider names are
        // printed as given.
        var message = $"The {DisplayName(providerName)} API returned {(int)statusCode} {statusCode}.";

        // Only 4xx statuses map to specific subtypes. 5xx and every other status become a plain
        // ApiException.
        if ((int)statusCode is >= 400 and < 500)
        {
            return statusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    => new AuthenticationException(message, statusCode, providerName, responseBody),
                HttpStatusCode.TooManyRequests
                    => new RateLimitException(message, response.Headers.RetryAfter?.Delta, providerName, responseBody),
                _ => new ProviderRequestException(message, statusCode, providerName, responseBody),
            };
        }

        return new ApiException(message, statusCode, providerName, responseBody);
    }

    internal static string DisplayName(string providerName) => providerName switch
    {
        "bridavan" => "BridaVan",
        "anthropic" => "Anthropic",
        "openai" => "OpenAI",
        "openai-compatible" => "OpenAI-compatible",
        "google" => "Google",
        "vertex" => "Vertex AI",
        _ => providerName,
    };

    /// <summary>
    /// One page of <c>GET /v1/models</c>; <c>LastId</c> is the id of the last entry on the page.
    /// </summary>
    internal sealed record ModelListPage(IReadOnlyList<string> Ids, bool HasMore, string? LastId);
}
