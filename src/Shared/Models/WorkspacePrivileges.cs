namespace BridaVan.Shared.Models;

/// <summary>Granted workspace privilege role names, matching what BridaVan Web grants.</summary>
public static class WorkspacePrivileges
{
    /// <summary>Can sign into and use the workspace.</summary>
    public const string Member = "ROLE_WORKSPACE_MEMBER";
}
