using System.Net.Http.Json;
using BridaVan.Shared.Models;

namespace BridaVan.Shared.Clients;

/// <summary>
/// Subject-scoped access tokens: the LIST / CREATE / DELETE endpoints, plus
/// the lookup of a raw secret.
/// </summary>
public sealed class AccessTokensClient(HttpClient http, TokenProvider tokenProvider)
    : BridaVanClientBase(http, tokenProvider)
{
    /// <summary>Mint a subject token.</summary>
    public Task<CreateSubjectAccessTokenResponse> CreateAsync(
        CreateSubjectAccessTokenCommand command,
        CancellationToken cancellationToken = default)
        => PostAsync<CreateSubjectAccessTokenResponse>("/api/v1/access-tokens", command, cancellationToken);

    /// <summary>
    /// List tokens one page at a time, optionally narrowed to one subject.
    /// </summary>
    public Task<ListSubjectAccessTokensResponse> ListAsync(
        string? subjectId = null,
        int skip = 0,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Paging always goes on the query string; with the defaults this is "?skip=0&limit=100".
        var url = $"/api/v1/access-tokens?skip={skip}&limit={limit}";
        // An empty subject id is treated like null and adds no filter.
        if (!string.IsNullOrEmpty(subjectId))
            url += $"&subject_id={Uri.EscapeDataString(subjectId)}";
        return GetAsync<ListSubjectAccessTokensResponse>(url, cancellationToken);
    }

    /// <summary>
    /// Calls the base class DeleteAsync with a URL; a non-success status throws.
    /// </summary>
    public Task DeleteAsync(Guid tokenId, CancellationToken cancellationToken = default)
        => DeleteAsync($"/api/v1/access-tokens/{tokenId}", cancellationToken);

    /// <summary>Verify a raw secret.</summary>
    public Task<LookupAccessTokenResponse> LookupAsync(
        LookupAccessTokenCommand command,
        CancellationToken cancellationToken = default)
        => PostAsync<LookupAccessTokenResponse>("/api/v1/access-tokens/lookup", command, cancellationToken);

    // Workspace-scoped tokens.

    public Task<CreateWorkspaceAccessTokenResponse> CreateWorkspaceTokenAsync(
        Guid workspaceId,
        CreateWorkspaceAccessTokenRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<CreateWorkspaceAccessTokenResponse>(
            $"/api/v1/workspaces/{workspaceId}/access-tokens", request, cancellationToken);

    /// <summary>
    /// The workspace list comes back as a bare JSON array, not a wrapped page, and takes no paging
    /// parameters.
    /// </summary>
    public Task<List<ListAccessTokenResponse>> ListWorkspaceTokensAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
        => GetAsync<List<ListAccessTokenResponse>>(
            $"/api/v1/workspaces/{workspaceId}/access-tokens", cancellationToken);

    public Task DeleteWorkspaceTokenAsync(
        Guid workspaceId,
        Guid tokenId,
        CancellationToken cancellationToken = default)
        => DeleteAsync($"/api/v1/workspaces/{workspaceId}/access-tokens/{tokenId}", cancellationToken);

    /// <summary>
    /// Verify a raw secret within a single workspace.
    /// </summary>
    public Task<LookupWorkspaceAccessTokenResponse> LookupWorkspaceTokenAsync(
        Guid workspaceId,
        LookupWorkspaceAccessTokenCommand command,
        CancellationToken cancellationToken = default)
        => PostAsync<LookupWorkspaceAccessTokenResponse>(
            $"/api/v1/workspaces/{workspaceId}/access-tokens/lookup", command, cancellationToken);
}
