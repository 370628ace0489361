using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// The engine's dependency on an email protocol. No email-protocol type
/// appears in any signature here. A transport instance never outlives the
/// context it was opened in: every call opens a session, does its work, and
/// closes the session.
/// </summary>
public interface IEmailTransport
{
    /// <summary>
    /// Reads up to <paramref name="max"/> messages, newest first. Read-only:
    /// never changes a message's read state. Protocol failures surface as a
    /// plain exception; <see cref="EmailAuthException"/> distinguishes
    /// authentication failures.
    /// </summary>
    Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a plain-text message from the account's address. Protocol
    /// failures surface as a plain exception;
    /// <see cref="EmailAuthException"/> distinguishes authentication
    /// failures.
    /// </summary>
    Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens and immediately closes a connection — IMAP for the read side,
    /// plus SMTP when <paramref name="checkSend"/> is true. Throws
    /// <see cref="EmailAuthException"/> with a clear, side-specific message
    /// on failure; returns normally on success.
    /// </summary>
    Task TestConnectionAsync(bool checkSend, CancellationToken cancellationToken = default);
}

/// <summary>
/// A connection or authentication failure while talking to a mail server.
/// The message is written for the operator: it names the failing server and
/// the failure, and never carries the password.
/// </summary>
public sealed class EmailAuthException : Exception
{
    /// <summary>
    /// The message is shown to the operator as it stands. The inner exception is optional and keeps
    /// the protocol-level cause.
    /// </summary>
    public EmailAuthException(string message, Exception? inner = null) : base(message, inner) { }
}
