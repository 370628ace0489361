using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BridaVan.Shared.Models;

/// <summary>
/// Response after creating a subject access token.
/// </summary>
public sealed class CreateSubjectAccessTokenResponse
{
    /// <summary>
    /// The access token data.
    /// </summary>
    [JsonPropertyName("token")]
    public SubjectAccessTokenResponse Token { get; set; } = new();

    /// <summary>
    /// The access token as a JWT string (only returned on token creation).
    /// </summary>
    [JsonPropertyName("tokenString")]
    public string TokenString { get; set; } = string.Empty;
}

/// <summary>
/// Response containing a list of subject access tokens.
/// </summary>
public sealed class ListSubjectAccessTokensResponse
{
    /// <summary>
    /// List of subject access tokens.
    /// </summary>
    [JsonPropertyName("data")]
    public List<SubjectAccessTokenResponse> Data { get; set; } = [];
}

/// <summary>
/// Response from looking up a token by string.
/// </summary>
public sealed class LookupAccessTokenResponse
{
    /// <summary>
    /// The access token ID.
    /// </summary>
    [JsonPropertyName("accessTokenId")]
    public Guid AccessTokenId { get; set; }
}

/// <summary>
/// Response after creating a workspace access token.
/// </summary>
public sealed class CreateWorkspaceAccessTokenResponse
{
    /// <summary>
    /// The private access token data (only included in create response).
    /// </summary>
    [JsonPropertyName("privateToken")]
    public AccessTokenResponse PrivateToken { get; set; } = new();

    /// <summary>
    /// The access token as a JWT string (only returned on token creation).
    /// </summary>
    [JsonPropertyName("tokenString")]
    public string TokenString { get; set; } = string.Empty;
}

/// <summary>
/// Response from looking up a workspace access token by string.
/// </summary>
public sealed class LookupWorkspaceAccessTokenResponse
{
    /// <summary>
    /// The ID of the workspace access token.
    /// </summary>
    [JsonPropertyName("accessTokenId")]
    public Guid AccessTokenId { get; set; }
}

/// <summary>
/// Response containing a list of workspace memberships.
/// </summary>
public sealed class WorkspaceMembershipsListResponse
{
    /// <summary>
    /// List of workspace memberships.
    /// </summary>
    [JsonPropertyName("data")]
    public List<WorkspaceMembershipDto> Data { get; set; } = [];
}
