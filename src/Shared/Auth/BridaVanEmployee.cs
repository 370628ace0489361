using System;
using System.Security.Claims;

namespace BridaVan.Shared.Auth;

/// <summary>
/// Whether a signed-in user is one of ours, judged from the account's own email.
/// </summary>
public static class BridaVanEmployee
{
    private const string Domain = "@company.example";

    public static bool Is(ClaimsPrincipal? user)
    {
        // The address may come in either of two claim types.
        var email = user?.FindFirst("email")?.Value
                    ?? user?.FindFirst(ClaimTypes.Email)?.Value;
        if (string.IsNullOrWhiteSpace(email) ||
            !email.Trim().EndsWith(Domain, StringComparison.OrdinalIgnoreCase))
            return false;

        // Only an explicit true accepts: a missing claim is rejected.
        return string.Equals(user?.FindFirst("email_verified")?.Value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
