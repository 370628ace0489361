using BridaVan.Shared.Models;

namespace BridaVan.Shared;

/// <summary>The signed-in user's workspace memberships and the workspace selected among them.</summary>
public sealed class WorkspaceState
{
    /// <summary>The user's memberships, with their workspaces where the hub included them.</summary>
    public IReadOnlyList<WorkspaceMembershipDto> Memberships { get; private set; } = [];

    /// <summary>The workspace the app works in; the first membership's until one is chosen.</summary>
    public WorkspaceDto? SelectedWorkspace { get; private set; }

    /// <summary>Raised when the memberships or the selection change.</summary>
    public event Action? OnChange;

    /// <summary>Takes the memberships; a selection no longer among them falls back to the first workspace.</summary>
    public void SetMemberships(IEnumerable<WorkspaceMembershipDto> memberships)
    {
        Memberships = [.. memberships];
        var workspaces = Memberships.Select(m => m.Workspace).OfType<WorkspaceDto>().ToList();
        SelectedWorkspace = workspaces.FirstOrDefault(w => w.Id == SelectedWorkspace?.Id) ?? workspaces.FirstOrDefault();
        OnChange?.Invoke();
    }

    /// <summary>Selects a workspace.</summary>
    public void SetWorkspace(WorkspaceDto? workspace)
    {
        SelectedWorkspace = workspace;
        OnChange?.Invoke();
    }
}
