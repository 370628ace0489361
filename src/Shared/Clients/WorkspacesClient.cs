using BridaVan.Shared.Models;

namespace BridaVan.Shared.Clients;

/// <summary>
/// A workspace's members: the invitation of a teammate by address.
/// Maps to the service's /api/v1/workspaces/{id}/invites endpoint.
/// </summary>
public sealed class WorkspacesClient(HttpClient http, TokenProvider tokenProvider)
    : BridaVanClientBase(http, tokenProvider)
{
    /// <summary>
    /// Invites an address into the workspace as a member. A non-success status is no exception
    /// but a refusal carrying the status and the hub's answer, which the invite list shows.
    /// </summary>
    public async Task<WorkspaceInviteResult> InviteMemberAsync(Guid workspaceId, string email, CancellationToken cancellationToken = default)
    {
        using var response = await PostRawAsync(
            $"/api/v1/workspaces/{workspaceId}/invites", new CreateWorkspaceInviteRequest { Email = email }, cancellationToken);
        if (response.IsSuccessStatusCode) return WorkspaceInviteResult.Invited;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return WorkspaceInviteResult.Refused((int)response.StatusCode,
            body is { Length: > 0 } ? body : $"{(int)response.StatusCode} {response.ReasonPhrase}");
    }
}
