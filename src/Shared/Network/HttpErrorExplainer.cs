using System.Net;

namespace BridaVan.Shared.Network;

/// <summary>
/// Turns what a failed call to BridaVan's services says (a status, or an error's text) into a title and advice a person can
/// act on, for the failures the network settings can cause; null for anything else.
/// </summary>
public static class HttpErrorExplainer
{
    /// <summary>A failure in words: what happened, and what to do about it.</summary>
    public sealed record Explanation(string Title, string Advice);

    private static readonly Explanation ProxyAuth = new(
        "The proxy asks for credentials.",
        "Check the proxy's sign-in under Network settings.");

    private static readonly Explanation Unreachable = new(
        "BridaVan's services could not be reached.",
        "Check your connection, or set the proxy your network needs under Network settings.");

    private static readonly Explanation Tls = new(
        "The secure connection could not be set up.",
        "A proxy or firewall may be inspecting traffic; check Network settings or ask your IT team.");

    private static readonly Explanation Blocked = new(
        "The request was blocked on the way.",
        "A proxy or firewall refused it; check Network settings or ask your IT team.");

    /// <summary>The explanation of an HTTP status; <paramref name="authenticationFailed"/> says a 401 is the service refusing the sign-in, which no network setting explains.</summary>
    public static Explanation? TryExplain(HttpStatusCode status, bool authenticationFailed) => status switch
    {
        HttpStatusCode.ProxyAuthenticationRequired => ProxyAuth,
        HttpStatusCode.Unauthorized when !authenticationFailed => ProxyAuth,
        HttpStatusCode.Forbidden => Blocked,
        HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout or HttpStatusCode.ServiceUnavailable => Unreachable,
        _ => null,
    };

    /// <summary>The explanation of an error's text (an exception's messages, a sign-in error).</summary>
    public static Explanation? TryExplain(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return null;
        }

        bool Has(params string[] markers) => markers.Any(m => error.Contains(m, StringComparison.OrdinalIgnoreCase));

        if (Has("407", "Proxy Authentication Required"))
        {
            return ProxyAuth;
        }

        if (Has("SSL", "TLS", "certificate", "RemoteCertificate"))
        {
            return Tls;
        }

        if (Has("No such host", "Name or service not known", "nodename nor servname", "Connection refused",
                "timed out", "actively refused", "Network is unreachable", "No route to host", "502", "504"))
        {
            return Unreachable;
        }

        return Has("403", "Forbidden") ? Blocked : null;
    }
}
