using System.Web;

namespace BridaVan.Operations.Run.Engine.Totp;

/// <summary>
/// What an <c>otpauth://</c> URI holds — the setup key and a name for it.
/// </summary>
/// <param name="SetupKey">
/// The setup key, as scanned: it is not necessarily usable.
/// <see cref="TotpCodes.IsUsableSetupKey" /> tells a caller which key it has got.
/// </param>
/// <param name="SuggestedName">A name for the authenticator, made from the URI's label.</param>
public sealed record OtpAuthUri(
    string SetupKey,
    string SuggestedName)
{
    /// <summary>
    /// Reads a scanned QR value — but only as an authenticator's: anything
    /// else (a link, a one-letter scan, garbage) gives <c>null</c>.
    /// </summary>
    public static OtpAuthUri? Parse(string? scanned)
    {
        if (string.IsNullOrWhiteSpace(scanned))
        {
            return null;
        }

        // Relative values and plain words fail here, so only absolute URIs go on to the scheme
        // check.
        if (!Uri.TryCreate(scanned.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!string.Equals(uri.Scheme, "otpauth", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only "totp" is accepted, so counter-based "hotp" links are rejected.
        if (!string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        // A link with a missing or blank secret is rejected, but a secret that is present is kept
        // even when it is not decodable.
        return query["secret"] is not { } setupKey || string.IsNullOrWhiteSpace(setupKey)
            ? null
            : new OtpAuthUri(setupKey.Trim(), NameFrom(uri, query["issuer"]));
    }

    private static string NameFrom(Uri uri, string? issuerParameter)
    {
        var label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')).Trim();
        var colon = label.IndexOf(':', StringComparison.Ordinal);
        // An explicit issuer parameter wins over the label prefix. A leading colon (colon == 0)
        // gives no issuer from the label.
        var issuer = (issuerParameter ?? (colon > 0 ? label[..colon] : "")).Trim();
        // For example, the label "Acme:alice" with no issuer parameter gives the issuer "Acme",
        // the account "alice" and the name "Acme_alice".
        var account = (colon >= 0 ? label[(colon + 1)..] : label).Trim();

        string[] parts = [issuer, account];
        // Empty parts are skipped, so a label with no issuer yields no leading underscore.
        return Sanitize(string.Join("_", parts.Where(p => p.Length > 0)));
    }

    // The label is display text and may hold anything; a projects key is a bare
    // key, the shape every import path already uses.
    private static string Sanitize(string value)
    {
        // Every non-letter and non-digit becomes '_', and edge underscores are trimmed: "Acme
        // Co.:bob" becomes "Acme_Co__bob" before the loop.
        var sanitized = new string([.. value.Select(c => char.IsLetterOrDigit(c) || c is '_' ? c : '_')])
            .Trim('_');
        // Runs of underscores collapse to one, so "Acme_Co__bob" becomes "Acme_Co_bob".
        while (sanitized.Contains("__", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("__", "_", StringComparison.Ordinal);
        }

        // A leading digit gets an underscore prefix, so "2fa" becomes "_2fa". An all-symbol label
        // gives an empty name.
        return sanitized.Length > 0 && char.IsDigit(sanitized[0]) ? "_" + sanitized : sanitized;
    }
}
