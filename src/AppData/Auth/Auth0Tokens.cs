using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using IdentityModel.Client;

namespace BridaVan.AppData.Auth;

/// <summary>What the desktop and the CLI read alike from Auth0's answers: errors, outages and the identity token's user.</summary>
public static class Auth0Tokens
{
    /// <summary>The OAuth error of a failed answer (<c>authorization_pending</c>, <c>invalid_grant</c>, …), or the HTTP status when it names none; null for a success.</summary>
    public static string? ErrorOf(ProtocolResponse response) =>
        !response.IsError ? null : response.Error ?? $"HTTP {(int)response.HttpStatusCode}";

    /// <summary>Whether Auth0 could not be reached or answered with a server failure, rather than judging the request.</summary>
    public static bool IsOutage(ProtocolResponse response) =>
        response.IsError && (response.ErrorType == ResponseErrorType.Exception
                             || (int)response.HttpStatusCode >= 500
                             || response.HttpStatusCode == HttpStatusCode.TooManyRequests);

    /// <summary>Whether an error is Auth0 refusing the grant itself (the refresh token is revoked or expired).</summary>
    public static bool IsRefusal(string? error) => error is "invalid_grant" or "unauthorized_client" or "access_denied";

    /// <summary>The user an identity token names, read from its claims; anonymous without a readable token.</summary>
    /// <remarks>The token is read, not verified: the sign-in that received it verified it.</remarks>
    public static ClaimsPrincipal IdTokenUser(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 })
        {
            return new ClaimsPrincipal(new ClaimsIdentity());
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var body = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var claims = new List<Claim>();
            foreach (var property in body.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    claims.AddRange(property.Value.EnumerateArray().Select(v => new Claim(property.Name, ValueOf(v))));
                }
                else
                {
                    claims.Add(new Claim(property.Name, ValueOf(property.Value)));
                }
            }

            return new ClaimsPrincipal(new ClaimsIdentity(claims, "oidc", "name", "role"));
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return new ClaimsPrincipal(new ClaimsIdentity());
        }
    }

    private static string ValueOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText(),
    };
}
