namespace BridaVan.Shared.Auth;

/// <summary>The value of an <c>Authorization</c> header from a bare token or a whole header value.</summary>
public static class AuthHeader
{
    /// <summary>A bare token gets the <c>Bearer</c> scheme; a value that already names a scheme is kept as given.</summary>
    public static string Normalize(string token)
    {
        var trimmed = token.Trim();
        return trimmed.Contains(' ') ? trimmed : "Bearer " + trimmed;
    }
}
