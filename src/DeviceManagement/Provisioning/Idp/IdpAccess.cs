using System.Security.Claims;

// Who may use the Cloud (IDP) option. Deliberately coarse and server-side: the IDP API client
// (real key + url) is only registered for signed-in BridaVan employees, so it cannot be reached any
// other way — a later localStorage tweak changes nothing.

namespace BridaVan.DeviceManagement.Provisioning.Idp;

/// <summary>Gate for the Cloud/IDP connect option.</summary>
public static class IdpAccess
{
    private const string Domain = "@bridavan.example";

    /// <summary>
    /// True when the signed-in user's verified email is on the BridaVan domain. Google's "Work or
    /// school account" hint only pre-selects — this is the enforcement.
    /// </summary>
    public static bool IsBridaVanEmployee(ClaimsPrincipal? user)
    {
        // The "email" claim wins over ClaimTypes.Email when both are present.
        var email = user?.FindFirst("email")?.Value ?? user?.FindFirst(ClaimTypes.Email)?.Value;
        // The suffix match ignores case and surrounding whitespace.
        if (string.IsNullOrWhiteSpace(email) || !email.Trim().EndsWith(Domain, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Only an explicit "false" rejects; an absent email_verified claim passes.
        return !string.Equals(user?.FindFirst("email_verified")?.Value, "false", StringComparison.OrdinalIgnoreCase);
    }
}
