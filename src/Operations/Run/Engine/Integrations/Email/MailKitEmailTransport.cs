using BridaVan.Operations.Run.Engine.Configuration;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// <see cref="IEmailTransport"/> implementation backed by MailKit. The
/// socket security is chosen automatically from the server and port.
/// </summary>
public sealed class MailKitEmailTransport : IEmailTransport
{
    private readonly EmailConnection _connection;

    public MailKitEmailTransport(EmailConnection connection)
    {
        _connection = connection;
    }

    // Transports are only reached through transport-dependent actions, so a
    // different account type is a programming error, not a user error.
    private ImapSmtpEmailAccount Account =>
        _connection.Account as ImapSmtpEmailAccount
        ?? throw new EmailAuthException($"{_connection.Account.GetType().Name} is not reachable over IMAP/SMTP.");

    // -- Connection test ----------------------------------------------------

    public async Task TestConnectionAsync(bool checkSend, CancellationToken cancellationToken = default)
    {
        // The session is disposed straight away; a failed connect or login throws
        // EmailAuthException before the SMTP side is tried.
        await using (await ConnectImapAsync(cancellationToken).ConfigureAwait(false))
        {
            // Successful connect + authenticate is itself the check.
        }

        if (checkSend)
        {
            // SMTP is checked only when asked, and only after IMAP succeeded.
            await using (await ConnectSmtpAsync(cancellationToken).ConfigureAwait(false))
            {
            }
        }
    }

    // -- Read ---------------------------------------------------------------

    public async Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(
        int max,
        CancellationToken cancellationToken = default)
    {
        await using var session = await ConnectImapAsync(cancellationToken).ConfigureAwait(false);

        var inbox = session.Client.Inbox;
        // Opening read-only keeps the read state of messages unchanged, as the interface promises.
        await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);

        var results = new List<EmailMessage>();

        // Sequence numbers are 0-based; the newest message has the highest
        // index. The limit is enforced while iterating — never after
        // materializing headers for the whole mailbox — so memory stays
        // O(max) on large inboxes.
        for (var index = inbox.Count - 1; index >= 0 && results.Count < max; index--)
        {
            var message = await inbox
                .GetMessageAsync(index, cancellationToken)
                .ConfigureAwait(false);

            // If the From header holds no plain mailbox, the whole header text is used instead.
            var sender = message.From.Mailboxes.FirstOrDefault()?.Address ?? message.From.ToString();
            // This is an empty string when the message has no To mailboxes.
            var recipients = string.Join(", ", message.To.Mailboxes.Select(m => m.Address));

            results.Add(new EmailMessage(
                From: sender,
                To: recipients,
                Subject: message.Subject,
                Date: message.Date,
                BodyText: message.TextBody,
                MessageId: message.MessageId));
        }

        return results;
    }

    // -- Send ---------------------------------------------------------------

    public async Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default)
    {
        // The message is built before connecting, so a bad address fails without opening an SMTP
        // session.
        var mime = BuildMessage(Account.Email, message);

        await using var session = await ConnectSmtpAsync(cancellationToken).ConfigureAwait(false);
        await session.Client.SendAsync(mime, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the plain-text MIME message for an <see cref="OutgoingEmail"/>
    /// sent from <paramref name="fromAddress"/>.
    /// </summary>
    public static MimeMessage BuildMessage(string fromAddress, OutgoingEmail message)
    {
        var mime = new MimeMessage();
        // Only address parsing is wrapped. A ParseException becomes EmailAuthException, so callers
        // handle a single error type.
        try
        {
            mime.From.Add(MailboxAddress.Parse(fromAddress));
            mime.To.Add(MailboxAddress.Parse(message.To));
            // A blank Cc is skipped. A non-blank Cc is parsed as exactly one address.
            if (!string.IsNullOrWhiteSpace(message.Cc))
            {
                mime.Cc.Add(MailboxAddress.Parse(message.Cc));
            }
        }
        catch (ParseException e)
        {
            throw new EmailAuthException($"Invalid email address: {e.Message}", e);
        }

        mime.Subject = message.Subject;
        mime.Body = new TextPart("plain") { Text = message.Body };
        return mime;
    }

    // -- Connecting ---------------------------------------------------------

    private string PasswordOf(MailServer server)
    {
        // Auth kinds other than username and password log in with an empty password.
        return server.Auth is UsernamePasswordMailServerAuth usernamePassword
            ? _connection.ResolveSecret(usernamePassword.Password)
            : "";
    }

    private async Task<ImapSession> ConnectImapAsync(CancellationToken cancellationToken)
    {
        var server = Require(Account.Imap, "IMAP");
        // Every call uses a fresh client; none is shared or pooled across calls.
        var client = new ImapClient { CheckCertificateRevocation = false };
        try
        {
            await client.ConnectAsync(
                    server.Host,
                    server.Port,
                    MailKit.Security.SecureSocketOptions.Auto,
                    cancellationToken)
                .ConfigureAwait(false);
            await client.AuthenticateAsync(server.Auth.Username, PasswordOf(server), cancellationToken)
                .ConfigureAwait(false);
            return new ImapSession(client);
        }
        catch (Exception e) when (e is not EmailAuthException and not OperationCanceledException)
        {
            // No session will own the client, so it is disposed here. Cancellation and
            // EmailAuthException pass through without being wrapped.
            client.Dispose();
            // The message gives the protocol, host:port and the library's reason; it holds no
            // password.
            throw new EmailAuthException($"IMAP connection to {server.Host}:{server.Port} failed: {e.Message}", e);
        }
    }

    private async Task<SmtpSession> ConnectSmtpAsync(CancellationToken cancellationToken)
    {
        var server = Require(Account.Smtp, "SMTP");
        var client = new SmtpClient { CheckCertificateRevocation = false };
        try
        {
            await client.ConnectAsync(
                    server.Host,
                    server.Port,
                    MailKit.Security.SecureSocketOptions.Auto,
                    cancellationToken)
                .ConfigureAwait(false);
            await client.AuthenticateAsync(server.Auth.Username, PasswordOf(server), cancellationToken)
                .ConfigureAwait(false);
            return new SmtpSession(client);
        }
        catch (Exception e) when (e is not EmailAuthException and not OperationCanceledException)
        {
            // Same cleanup and wrapping rules as the IMAP side.
            client.Dispose();
            throw new EmailAuthException($"SMTP connection to {server.Host}:{server.Port} failed: {e.Message}", e);
        }
    }

    /// <summary>
    /// A missing server is reported as EmailAuthException naming the protocol.
    /// </summary>
    private static MailServer Require(MailServer? server, string protocol) =>
        server ?? throw new EmailAuthException($"This account has no {protocol} server configured.");

    private sealed class ImapSession : IAsyncDisposable
    {
        public ImapSession(ImapClient client)
        {
            Client = client;
        }

        public ImapClient Client { get; }

        public async ValueTask DisposeAsync()
        {
            // QUIT is sent only while connected. Dispose runs in every case, including after a
            // dropped connection.
            if (Client.IsConnected)
            {
                await Client.DisconnectAsync(quit: true).ConfigureAwait(false);
            }

            Client.Dispose();
        }
    }

    private sealed class SmtpSession : IAsyncDisposable
    {
        public SmtpSession(SmtpClient client)
        {
            Client = client;
        }

        public SmtpClient Client { get; }

        public async ValueTask DisposeAsync()
        {
            // Same rule as the IMAP session: QUIT only while connected, then always Dispose.
            if (Client.IsConnected)
            {
                await Client.DisconnectAsync(quit: true).ConfigureAwait(false);
            }

            Client.Dispose();
        }
    }
}
