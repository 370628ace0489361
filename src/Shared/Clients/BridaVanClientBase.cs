using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace BridaVan.Shared.Clients;

/// <summary>Common HTTP plumbing for the resource-scoped BridaVan clients.</summary>
public abstract class BridaVanClientBase
{
    private readonly HttpClient _http;
    private readonly TokenProvider _tokenProvider;

    protected BridaVanClientBase(HttpClient http, TokenProvider tokenProvider)
    {
        _http = http;
        _tokenProvider = tokenProvider;
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken cancellationToken)
    {
        var token = _tokenProvider.AuthorizationHeader;
        var request = new HttpRequestMessage(method, url) { Content = content };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return _http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// A non-success status throws before the body is read.
    /// </summary>
    protected async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    /// <summary>
    /// The caller owns the response and decides how to treat its status.
    /// </summary>
    protected async Task<HttpResponseMessage> GetRawAsync(string url, CancellationToken cancellationToken = default)
    {
        return await SendAsync(HttpMethod.Get, url, null, cancellationToken);
    }

    /// <summary>
    /// A non-success status throws before the body is read, so an error body is never deserialized
    /// as T.
    /// </summary>
    protected async Task<T?> PostAsync<T>(string url, object? content, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, url, JsonContent.Create(content), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    /// <summary>
    /// The status is not checked; the caller inspects the returned response.
    /// </summary>
    protected async Task<HttpResponseMessage> PostRawAsync(string url, object? content, CancellationToken cancellationToken = default)
    {
        return await SendAsync(HttpMethod.Post, url, JsonContent.Create(content), cancellationToken);
    }

    protected async Task<T?> PatchAsync<T>(string url, object? content, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Patch, url, JsonContent.Create(content), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    protected async Task DeleteAsync(string url, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Delete, url, null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
