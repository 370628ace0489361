namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>
/// Creates the transport that carries out reads and sends for one connection.
/// </summary>
public delegate IEmailTransport EmailTransportFactory(EmailConnection connection);

public interface IEmailIntegration
{
  string Id { get; }

  string Email { get; }

  string Label { get; }

  /// <summary>
  /// Returns at most max messages.
  /// </summary>
  Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default);

  Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default);
}

/// <summary>
/// Get looks an integration up by its Id from those listed in Available.
/// </summary>
public interface IEmailIntegrations
{
  IReadOnlyList<IEmailIntegration> Available { get; }

  IEmailIntegration Get(string id);
}

public interface IEmailTransport
{
  /// <summary>
  /// When checkSend is true, the check covers sending as well as reading.
  /// </summary>
  Task TestConnectionAsync(bool checkSend, CancellationToken cancellationToken = default);

  Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default);

  Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default);
}
