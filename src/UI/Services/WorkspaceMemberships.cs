using System;
using System.Security.Claims;
using System.Threading.Tasks;
using BridaVan.Shared;
using BridaVan.Shared.Clients;

namespace BridaVan.UI.Services;

/// <summary>
/// Loads the caller's workspace memberships and publishes them to
/// <see cref="WorkspaceState"/>.
/// </summary>
public static class WorkspaceMemberships
{
    /// <summary>
    /// Lists the caller's memberships, including their workspaces, and
    /// replaces the state's memberships. Best-effort: a tolerated failure
    /// leaves the state as it was.
    /// </summary>
    public static async Task LoadAsync(
        WorkspaceMembershipsClient client,
        WorkspaceState state,
        TokenProvider token,
        ClaimsPrincipal user
    )
    {
        // No bearer or no caller id → no memberships to load.
        if (string.IsNullOrEmpty(token.AuthorizationHeader))
        {
            return;
        }

        // The NameIdentifier claim is read first; the raw "sub" claim covers tokens whose subject
        // was not mapped to it.
        var callerId = user.FindFirst(ClaimTypes.NameIdentifier)?.Value
            ?? user.FindFirst("sub")?.Value;

        if (callerId is null)
        {
            return;
        }

        try
        {
            // Filtered to the caller alone, with workspaces included so the state gets them
            // without a second request.
            var page = await client.ListAsync(
                userIds: [callerId],
                expand: ["workspace"]
            );

            // Only reached on success, so a tolerated failure keeps the previous memberships.
            state.SetMemberships(page.Data);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }
    }
}
