using System.Diagnostics.CodeAnalysis;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// A single mail server endpoint — used for both inbound (IMAP) and outbound
/// (SMTP) traffic.
/// </summary>
public sealed record MailServer
{
    /// <summary>
    /// Hostname of the server, e.g. "imap.fastmail.com" or
    /// "smtp.fastmail.com".
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Port number, e.g. 993 for IMAP or 465 for SMTP.
    /// </summary>
    public required int Port { get; init; }

    /// <summary>
    /// How to authenticate against this server.
    /// </summary>
    public required MailServerAuth Auth { get; init; }
}
