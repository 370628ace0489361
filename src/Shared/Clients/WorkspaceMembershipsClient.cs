using System.Net.Http.Json;
using BridaVan.Shared.Models;

namespace BridaVan.Shared.Clients;

/// <summary>
/// Per-user workspace memberships: the join rows between users and workspaces.
/// Maps to the service's /api/v1/workspace-memberships endpoints.
/// </summary>
public sealed class WorkspaceMembershipsClient(HttpClient http, TokenProvider tokenProvider)
    : BridaVanClientBase(http, tokenProvider)
{
    /// <summary>Grant a user membership in a workspace.</summary>
    public Task<CreateWorkspaceMembershipResponse> CreateAsync(
        CreateWorkspaceMembershipRequest request,
        CancellationToken cancellationToken = default)
        => PostAsync<CreateWorkspaceMembershipResponse>(
            "/api/v1/workspace-memberships", request, cancellationToken);

    /// <summary>
    /// List memberships filtered by user and/or workspace. An optional
    /// <paramref name="expand"/> list rides as <c>expand=…</c> on the same call,
    /// e.g. <c>["workspace"]</c>. A non-success status is thrown as an
    /// <see cref="HttpRequestException"/> carrying the response body.
    /// </summary>
    public async Task<WorkspaceMembershipCollectionWithCountDto> ListAsync(
        IEnumerable<string>? userIds = null,
        IEnumerable<Guid>? workspaceIds = null,
        IEnumerable<string>? expand = null,
        CancellationToken cancellationToken = default)
    {
        // Each id becomes its own repeated parameter, e.g. user_id=a&user_id=b, not one
        // comma-joined value.
        var parts = new List<string>();
        if (userIds is not null)
            parts.AddRange(userIds.Select(id => $"user_id={Uri.EscapeDataString(id)}"));
        if (workspaceIds is not null)
            parts.AddRange(workspaceIds.Select(id => $"workspace_id={id}"));
        if (expand is not null)
            parts.AddRange(expand.Select(e => $"expand={Uri.EscapeDataString(e)}"));

        // With no filters at all the URL has no "?" and lists without narrowing.
        var query = parts.Count > 0 ? "?" + string.Join("&", parts) : string.Empty;
        var url = "/api/v1/workspace-memberships" + query;
        // The raw call is used so the error body can be read and put into the exception.
        var response = await GetRawAsync(url, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing, so the server's error text reaches the message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(
                $"BridaVan API returned {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }

        return await response.Content.ReadFromJsonAsync<WorkspaceMembershipCollectionWithCountDto>(cancellationToken);
    }

    /// <summary>
    /// Revoke a membership by its server-assigned id (add is <see cref="CreateAsync"/>).
    /// </summary>
    public Task DeleteAsync(Guid membershipId, CancellationToken cancellationToken = default)
        => DeleteAsync($"/api/v1/workspace-memberships/{membershipId}", cancellationToken);
}
