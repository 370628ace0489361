using System.Diagnostics.CodeAnalysis;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// An email identity — one account an operator tile needs to read this
/// customer's mail or send on their behalf. The account type is the variation
/// point; ImapSmtpEmailAccount is the one kind that exists. Secrets are
/// referenced, never stored.
/// </summary>
public abstract record EmailAccount
{
    /// <summary>
    /// The full mailbox address that reads and sends over this account. One
    /// account = one mailbox; a customer with two addresses creates two
    /// accounts, each backing its own integration.
    /// </summary>
    public required string Email { get; init; }
}

/// <summary>
/// An account reached through plain IMAP + SMTP connections.
/// </summary>
public sealed record ImapSmtpEmailAccount : EmailAccount
{
    /// <summary>
    /// Inbound (IMAP) server. Needed by the "Read emails" operation.
    /// </summary>
    public MailServer? Imap { get; init; }

    /// <summary>
    /// Outbound (SMTP) server. Needed by the "Send email" operation.
    /// </summary>
    public MailServer? Smtp { get; init; }
}
