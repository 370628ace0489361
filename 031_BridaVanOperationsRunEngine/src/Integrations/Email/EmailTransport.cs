namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>Factory seam so tests can inject a stub transport without touching the network.</summary>
public delegate IEmailTransport EmailTransportFactory(EmailConnection connection);

/// <summary>Transport abstraction for checking, reading and sending mail.</summary>
public interface IEmailTransport
{
    /// <summary>
    /// All members are asynchronous and cancellable; the factory delegate lets tests supply a stub
    /// transport instead of network access.
    /// </summary>
    Task TestConnectionAsync(bool checkSend, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default);

    Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default);
}
