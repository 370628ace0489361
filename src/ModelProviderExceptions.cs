using System.Net;

namespace BridaVan;

/// <summary>Base for errors raised while calling the model provider (inference API).</summary>
public class ApiException : BridaVanException
{
    /// <summary>Maximum length of a response snippet in <see cref="Detail"/> before it is truncated.</summary>
    public const int MaxDetailLength = 300;

    /// <summary>
    /// Precomputed detail; when null, Detail falls back to parsing ResponseBody on every read.
    /// </summary>
    private readonly string? _detail;

    /// <summary>Initializes a new instance of the <see cref="ApiException"/> class.</summary>
    public ApiException(
        string message,
        HttpStatusCode? statusCode = null,
        string? provider = null,
        string? responseBody = null,
        Exception? innerException = null)
        : this(message, statusCode, provider, responseBody, null, innerException)
    {
    }

    /// <summary>
    /// Internal overload lets callers that already extracted a detail store it instead of
    /// re-parsing the body.
    /// </summary>
    internal ApiException(
        string message,
        HttpStatusCode? statusCode,
        string? provider,
        string? responseBody,
        string? detail,
        Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Provider = provider;
        ResponseBody = responseBody;
        _detail = detail;
    }

    /// <summary>HTTP status code returned by the provider.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>Provider/API name (e.g. "Anthropic", "OpenAI", "Google").</summary>
    public string? Provider { get; }

    /// <summary>Raw response body received from the provider.</summary>
    public string? ResponseBody { get; }

    /// <summary>
    /// A readable summary of the provider error to display instead of <see cref="ResponseBody"/>: the error
    /// message read from a JSON body, or a truncated snippet of the body.
    /// </summary>
    public string? Detail => _detail ?? ReadDetail(ResponseBody);

    /// <summary>
    /// Checked in this order; the first key holding a string, or an object with a string "message",
    /// wins.
    /// </summary>
    private static readonly string[] DetailKeys = { "detail", "message", "error" };

    private static string? ReadDetail(string? body)
    {
        // Null, empty or whitespace bodies yield no detail rather than an empty string.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        var json = DetailFromJson(body);
        if (json != null)
        {
            return json;
        }

        // Non-JSON bodies are trimmed and capped at 300 characters plus an ellipsis, e.g. a
        // 1000-character HTML page becomes 301 characters.
        var trimmed = body.Trim();
        return trimmed.Length > MaxDetailLength ? trimmed[..MaxDetailLength] + "…" : trimmed;
    }

    private static string? DetailFromJson(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Some providers wrap the error in an array; only the first element is examined, and
            // an empty array falls through to the object check and returns null.
            if (root.ValueKind == System.Text.Json.JsonValueKind.Array && root.GetArrayLength() > 0)
            {
                root = root[0];
            }

            // A JSON scalar or string at the root gives null here, so ReadDetail then returns the
            // trimmed raw text.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            foreach (var key in DetailKeys)
            {
                if (!root.TryGetProperty(key, out var value))
                {
                    continue;
                }

                if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    return value.GetString();
                }

                // {"error": {"message": "…"}} shape
                if (value.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    value.TryGetProperty("message", out var nested) &&
                    nested.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    return nested.GetString();
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        // Also reached when the object has none of the keys in a usable form, which likewise leads
        // to the snippet fallback.
        return null;
    }
}

/// <summary>The provider rejected the credentials (HTTP 401/403).</summary>
public sealed class AuthenticationException : ApiException
{
    public AuthenticationException(
        string message,
        HttpStatusCode? statusCode = null,
        string? provider = null,
        string? responseBody = null)
        : base(message, statusCode, provider, responseBody)
    {
    }
}

/// <summary>The provider rate-limited the request (HTTP 429).</summary>
public sealed class RateLimitException : ApiException
{
    /// <summary>
    /// The status is always 429 for this type, so callers pass only the optional retry delay.
    /// </summary>
    public RateLimitException(
        string message,
        TimeSpan? retryAfter = null,
        string? provider = null,
        string? responseBody = null)
        : base(message, HttpStatusCode.TooManyRequests, provider, responseBody)
    {
        RetryAfter = retryAfter;
    }

    /// <summary>Suggested wait time before retrying, if provided by the provider.</summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>The provider rejected the request (bad request, not found, server error, …).</summary>
public sealed class ProviderRequestException : ApiException
{
    public ProviderRequestException(
        string message,
        HttpStatusCode? statusCode = null,
        string? provider = null,
        string? responseBody = null)
        : base(message, statusCode, provider, responseBody)
    {
    }

    /// <summary>
    /// Internal overload that carries a precomputed detail and the original exception.
    /// </summary>
    internal ProviderRequestException(
        string message,
        HttpStatusCode? statusCode,
        string? provider,
        string? responseBody,
        string? detail,
        Exception innerException)
        : base(message, statusCode, provider, responseBody, detail, innerException)
    {
    }
}
