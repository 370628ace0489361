using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Telemetry;

namespace BridaVan.Models;

/// <summary>
/// Shared HTTP seam for VLM provider adapters: one pooled client per process and consistent
/// request headers, error mapping, and response parsing across all providers.
/// </summary>
internal static class ProviderHttp
{
    /// <summary>
    /// Timeout for a single provider request. The client's own timeout is disabled
    /// (<see cref="System.Threading.Timeout.InfiniteTimeSpan"/>) so streaming responses are never
    /// cut off by a total-response timeout.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(300);

    /// <summary>
    /// One client is shared by every provider so connections are pooled; each pooled connection is
    /// reused for at most five minutes before a fresh one is opened.
    /// </summary>
    internal static HttpClient SharedHttpClient { get; } = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    internal static ProductInfoHeaderValue UserAgent { get; } = CreateUserAgent(SdkVersion.Version);

    private static readonly MediaTypeWithQualityHeaderValue AcceptJson = new(JsonMediaType);

    private const string ProductName = "BridaVan";
    private const string JsonMediaType = "application/json";

    /// <summary>
    /// Product token (<c>BridaVan/&lt;version&gt;</c>) carrying the SDK version. Falls back to a
    /// version-less token if the version string is not a valid HTTP product version.
    /// </summary>
    internal static ProductInfoHeaderValue CreateUserAgent(string version)
    {
        // A version containing characters not allowed in an HTTP product token, such as a space in
        // "1.0 beta", makes the constructor throw FormatException.
        try
        {
            return new ProductInfoHeaderValue(ProductName, version);
        }
        catch (FormatException)
        {
            return new ProductInfoHeaderValue(ProductName, null);
        }
    }

    /// <summary>A UTF-8 JSON request body with an explicit <c>application/json</c> content type.</summary>
    internal static StringContent JsonContent(string json)
    {
        return new StringContent(json, Encoding.UTF8, new MediaTypeHeaderValue(JsonMediaType));
    }

    /// <summary>
    /// Sends one provider request with the SDK's standard request headers, the per-request timeout,
    /// and the shared client. Headers set explicitly on the request win over the defaults; this is
    /// the single place the timeout is enforced.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ApplyStandardHeaders(httpClient, request);

        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the caller's token or the 300-second limit, so a
        // timeout surfaces as an OperationCanceledException just like a caller cancellation.
        timeoutSource.CancelAfter(RequestTimeout);

        // ResponseContentRead buffers the whole body before returning, so the time limit covers
        // reading the body as well as the headers.
        return await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutSource.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Applies <c>User-Agent</c> and <c>Accept: application/json</c> unless the request or the
    /// client already defines them (explicit values win).
    /// </summary>
    internal static void ApplyStandardHeaders(HttpClient httpClient, HttpRequestMessage request)
    {
        // Client default headers are merged in at send time, so checking them too avoids sending a
        // second User-Agent next to one configured on the client.
        if (!Has(httpClient, request, "User-Agent"))
        {
            request.Headers.UserAgent.Add(UserAgent);
        }
        if (!Has(httpClient, request, "Accept"))
        {
            request.Headers.Accept.Add(AcceptJson);
        }
    }

    private static bool Has(HttpClient httpClient, HttpRequestMessage request, string name)
    {
        return request.Headers.Contains(name) || httpClient.DefaultRequestHeaders.Contains(name);
    }

    /// <summary>
    /// Applies the headers resolved by <paramref name="authentication"/>, or the
    /// <paramref name="staticHeaders"/> when no authentication provider is set. Each header
    /// replaces any header of the same name already on the request.
    /// </summary>
    internal static async ValueTask ApplyAuthenticationAsync(
        HttpRequestMessage request,
        IReadOnlyDictionary<string, string> staticHeaders,
        IVlmAuthenticationProvider? authentication,
        CancellationToken cancellationToken)
    {
        // When an authentication provider is set, the static headers are ignored entirely rather
        // than merged with the provider's headers.
        IReadOnlyDictionary<string, string> dynamicHeaders = authentication is not null
            ? await authentication.GetHeadersAsync(cancellationToken).ConfigureAwait(false)
            : staticHeaders;

        foreach ((string name, string value) in dynamicHeaders)
        {
            // Removing first makes the header replace an existing value; adding alone would append
            // a second value. Adding without validation lets auth values with non-standard formats
            // through unchanged.
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>
    /// Parses a list-models response into the shared <see cref="ModelListPage"/> shape: each
    /// entry's <c>id</c>, plus the envelope's <c>has_more</c> flag and <c>last_id</c> cursor.
    /// Non-JSON or non-list answers raise <see cref="ApiException"/>.
    /// </summary>
    internal static ModelListPage ParseModelList(string responseBody, string providerName)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(responseBody);
        }
        catch (JsonException exception)
        {
            throw new ApiException("The model list is not JSON.", providerName: providerName, responseBody: responseBody, innerException: exception);
        }

        // A body that parses to JSON null, or one lacking an array-valued "data", is rejected
        // here.
        JsonArray data = parsed?["data"] as JsonArray
            ?? throw new ApiException("The answer is not a model list (no \"data\" array).", providerName: providerName, responseBody: responseBody);

        // Entries with a missing or non-string id are dropped, so Ids can be shorter than "data";
        // an empty array gives an empty list.
        List<string> ids = data
            .Select(entry => entry?["id"]?.GetValueKind() == JsonValueKind.String
                ? entry!["id"]!.GetValue<string>()
                : null)
            .OfType<string>()
            .ToList();

        // Only a JSON true counts; a missing, null or string "true" value reads as false.
        bool hasMore = parsed?["has_more"]?.GetValueKind() == JsonValueKind.True;
        string? lastId = parsed?["last_id"]?.GetValueKind() == JsonValueKind.String
            ? parsed["last_id"]!.GetValue<string>()
            : null;

        return new ModelListPage(ids, hasMore, lastId);
    }

    /// <summary>Maps a non-success provider response to the SDK's typed exceptions.</summary>
    internal static ApiException MapError(HttpResponseMessage response, string responseBody, string providerName)
    {
        HttpStatusCode status = response.StatusCode;
        string message = $"The {DisplayName(providerName)} API returned {(int)status} {status}.";

        // Only 4xx statuses map to typed subclasses, with 401 and 403 both treated as
        // authentication errors. Every other status becomes a plain ApiException. RetryAfter's
        // Delta is null when the header is absent or given as a date.
        return (int)status is >= 400 and < 500
            ? status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    => new AuthenticationException(message, status, providerName, responseBody),
                HttpStatusCode.TooManyRequests
                    => new RateLimitException(message, response.Headers.RetryAfter?.Delta, providerName, responseBody),
                _ => new ProviderRequestException(message, status, providerName, responseBody),
            }
            : new ApiException(message, status, providerName, responseBody);
    }

    /// <summary>
    /// Unknown provider names are shown exactly as passed.
    /// </summary>
    internal static string DisplayName(string providerName)
    {
        return providerName switch
        {
            "bridavan" => "BridaVan",
            "anthropic" => "Anthropic",
            "openai" => "OpenAI",
            "openai-compatible" => "OpenAI-compatible",
            "google" => "Google",
            "vertex" => "Vertex AI",
            _ => providerName,
        };
    }

    /// <summary>
    /// One page of a list-models response, normalized across providers: an <c>id</c> per entry,
    /// a <c>has_more</c> flag, and a <c>last_id</c> cursor.
    /// </summary>
    /// <param name="Ids">The model ids on this page, in provider order.</param>
    /// <param name="HasMore">Whether more pages follow this one.</param>
    /// <param name="LastId">Cursor for the next page, or <c>null</c> if the response has none.</param>
    internal sealed record ModelListPage(IReadOnlyList<string> Ids, bool HasMore, string? LastId);
}
