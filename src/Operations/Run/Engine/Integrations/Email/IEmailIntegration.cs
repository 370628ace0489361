namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// Email backend SPI — the email sibling of IAuthenticatorCodes (Totp).
/// The CLI injects an IEmailIntegrations into tools that consume email
/// and never names a concrete backend.
public interface IEmailIntegration
{
    /// Unique integration id (the provider id, e.g. "google").
    string Id { get; }

    /// The single email address this integration sends from and reads for.
    string Email { get; }

    /// Human-readable label.
    string Label { get; }

    /// Newest-first message headers.
    Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default);

    /// Sends a message.
    Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default);
}
