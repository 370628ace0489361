using System.Text.Json.Serialization;

namespace BridaVan.Shared.Models;

/// <summary>
/// Serialised by member name, so renaming a member changes the stored and exchanged text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WorkspacePrivilege
{
	ROLE_WORKSPACE_OWNER,
	ROLE_WORKSPACE_ADMIN,
	ROLE_WORKSPACE_MEMBER,
}
