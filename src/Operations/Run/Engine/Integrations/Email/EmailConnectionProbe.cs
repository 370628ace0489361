using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>Outcome of a connection test for an email account settings dialog.</summary>
public sealed record EmailProbeResult(bool Ok, string Message);

/// <summary>
/// Connects with the same MailKit transport the engine uses, so "Test connection" can
/// never disagree with a real run.
/// </summary>
public static class EmailConnectionProbe
{
    public static async Task<EmailProbeResult> TestConnectionAsync(IEmailTransport transport, bool checkSend, CancellationToken cancellationToken = default)
    {
        try
        {
            await transport.TestConnectionAsync(checkSend, cancellationToken).ConfigureAwait(false);
            return new EmailProbeResult(true, checkSend
                ? "Connected successfully (IMAP read + SMTP send tested)."
                : "Connected successfully (IMAP read tested).");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported, so a cancelled test never shows up as
            // a failed connection.
            throw;
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Exceptions for which Boundary.Tolerates returns true become a failed result carrying
            // the exception message; any other exception propagates to the caller.
            return new EmailProbeResult(false, e.Message);
        }
    }

    public static Task<EmailProbeResult> TestConnectionAsync(EmailConnection connection, bool checkSend, CancellationToken cancellationToken = default) =>
        TestConnectionAsync(new MailKitEmailTransport(connection), checkSend, cancellationToken);
}
