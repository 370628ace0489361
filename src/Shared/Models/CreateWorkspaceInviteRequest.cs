using System.Text.Json.Serialization;

namespace BridaVan.Shared.Models;

/// <summary>
/// The wire shape the Control Center Hub's invite endpoint reads.
/// </summary>
public sealed class CreateWorkspaceInviteRequest
{
    /// <summary>
    /// Names must match what the Hub reads; renaming these properties changes the wire contract.
    /// </summary>
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Sent as the role when a caller sets no other, so a plain invite joins as a member.
    /// </summary>
    [JsonPropertyName("privilege")]
    public string Privilege { get; set; } = "ROLE_WORKSPACE_MEMBER";
}
