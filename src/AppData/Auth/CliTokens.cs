using System.Security.Claims;

namespace BridaVan.AppData.Auth;

/// <summary>The tokens the CLI's sign-in received: the access token, the refresh token, when the access token runs out, and the user.</summary>
public sealed record CliTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, ClaimsPrincipal User);
