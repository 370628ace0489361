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

    /// <summary>
    /// The header is set on the shared HttpClient's defaults before every request, so a token
    /// change on the provider is picked up by the next call. Every request sent through this
    /// HttpClient also carries it.
    /// </summary>
    private void ApplyAuth() =>
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(_tokenProvider.AuthorizationHeader)
            ? null
            : new AuthenticationHeaderValue("Bearer", _tokenProvider.AuthorizationHeader);

    /// <summary>
    /// No status check of its own: GetFromJsonAsync itself throws on a non-success status.
    /// </summary>
    protected async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        return await _http.GetFromJsonAsync<T>(url, cancellationToken);
    }

    /// <summary>
    /// The caller owns the response and decides how to treat its status.
    /// </summary>
    protected async Task<HttpResponseMessage> GetRawAsync(string url, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        return await _http.GetAsync(url, cancellationToken);
    }

    /// <summary>
    /// A non-success status throws before the body is read, so an error body is never deserialized
    /// as T.
    /// </summary>
    protected async Task<T?> PostAsync<T>(string url, object? content, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        var response = await _http.PostAsJsonAsync(url, content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    /// <summary>
    /// The status is not checked; the caller inspects the returned response.
    /// </summary>
    protected async Task<HttpResponseMessage> PostRawAsync(string url, object? content, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        return await _http.PostAsJsonAsync(url, content, cancellationToken);
    }

    protected async Task<T?> PatchAsync<T>(string url, object? content, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        var response = await _http.PatchAsJsonAsync(url, content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    protected async Task DeleteAsync(string url, CancellationToken cancellationToken = default)
    {
        ApplyAuth();
        var response = await _http.DeleteAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
