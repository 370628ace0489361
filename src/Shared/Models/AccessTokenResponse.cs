using System.Text.Json.Serialization;

namespace BridaVan.Shared.Models;

/// <summary>A workspace access token, as the hub describes it (never its secret).</summary>
public sealed class AccessTokenResponse
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>A subject access token, as the hub describes it (never its secret).</summary>
public sealed class SubjectAccessTokenResponse
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("subjectId")]
    public string SubjectId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>One row of a workspace's token list.</summary>
public sealed class ListAccessTokenResponse
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>Mints a token for a subject.</summary>
public sealed class CreateSubjectAccessTokenCommand
{
    [JsonPropertyName("subjectId")]
    public string SubjectId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>Mints a token for a workspace.</summary>
public sealed class CreateWorkspaceAccessTokenRequest
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>Looks a raw token secret up.</summary>
public sealed class LookupAccessTokenCommand
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;
}

/// <summary>Looks a raw token secret up within one workspace.</summary>
public sealed class LookupWorkspaceAccessTokenCommand
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;
}
