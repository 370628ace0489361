using System.Text.Json.Serialization;

namespace BridaVan.Shared.Models;

/// <summary>A workspace of the hub.</summary>
public sealed class WorkspaceDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>A user's membership in a workspace, with the workspace when the list was asked to include it.</summary>
public sealed class WorkspaceMembershipDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("workspaceId")]
    public Guid WorkspaceId { get; set; }

    [JsonPropertyName("workspace")]
    public WorkspaceDto? Workspace { get; set; }
}

/// <summary>A page of memberships and how many there are in all.</summary>
public sealed class WorkspaceMembershipCollectionWithCountDto
{
    [JsonPropertyName("data")]
    public List<WorkspaceMembershipDto> Data { get; set; } = [];

    [JsonPropertyName("count")]
    public int Count { get; set; }
}

/// <summary>Grants a user membership in a workspace.</summary>
public sealed class CreateWorkspaceMembershipRequest
{
    [JsonPropertyName("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("workspaceId")]
    public Guid WorkspaceId { get; set; }
}

/// <summary>The membership created.</summary>
public sealed class CreateWorkspaceMembershipResponse
{
    [JsonPropertyName("membership")]
    public WorkspaceMembershipDto Membership { get; set; } = new();
}
