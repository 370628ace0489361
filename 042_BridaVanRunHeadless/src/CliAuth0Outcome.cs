using System.Security.Claims;

namespace BridaVan.Run.Headless;

/// <summary>The tokens a CLI sign-in or renewal got: the access token and its end, the refresh token, and the user the
/// identity token names.</summary>
internal sealed record CliTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, ClaimsPrincipal User);

/// <summary>How a call to the sign-in service ended: its tokens, or the error it answered and its description.</summary>
internal sealed record CliAuth0Outcome(CliTokens? Tokens, string? Error, string? Description = null);
