using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>One IMAP/SMTP account.</summary>
internal sealed class ImapSmtpEmailIntegration : IEmailIntegration
{
    private readonly Integration _integration;
    private readonly ImapSmtpEmailAccount _account;
    private readonly Func<string, string> _resolveSecretByName;
    private readonly EmailTransportFactory _transportFactory;

    internal ImapSmtpEmailIntegration(
        Integration integration,
        ImapSmtpEmailAccount account,
        Func<string, string> resolveSecretByName,
        EmailTransportFactory transportFactory)
    {
        this._integration = integration;
        this._account = account;
        this._resolveSecretByName = resolveSecretByName;
        this._transportFactory = transportFactory;
    }

    public string Id => this._integration.Id;

    public string Email => this._account.Email;

    /// Display name when the user set one, otherwise the account address.
    public string Label => this._integration.DisplayName is { Length: > 0 } displayName ? displayName : this._account.Email;

    public Task<IReadOnlyList<EmailMessage>> ReadRecentAsync(int max, CancellationToken cancellationToken = default) =>
        this.Open().ReadRecentAsync(max, cancellationToken);

    public Task SendAsync(OutgoingEmail message, CancellationToken cancellationToken = default) =>
        this.Open().SendAsync(message, cancellationToken);

    /// <summary>
    /// A new transport is built for each read or send; nothing is kept between calls.
    /// </summary>
    private IEmailTransport Open()
    {
        var passwordNames = this._integration.GetPasswordSecretNames();
        // Fails only when every named password resolves empty; one non-empty name is enough. With
        // no password names the check is skipped and the transport opens anyway.
        if (passwordNames.Count > 0 && passwordNames.All(name => this._resolveSecretByName(name).Length == 0))
        {
            throw new EmailAuthException($"The password for {this.Email} is unavailable — it should be stored as a secret (desktop) or an environment variable (headless).");
        }

        return this._transportFactory(new EmailConnection(this._integration, this.ResolveSecretRef));
    }

    /// <summary>
    /// Only references that SecretRef.OsKeychainNameOf maps to a name are looked up; any other
    /// reference resolves to an empty string.
    /// </summary>
    private string ResolveSecretRef(string secretRef) =>
        SecretRef.OsKeychainNameOf(secretRef) is { } name ? this._resolveSecretByName(name) : "";
}

/// <summary>
/// One run's email-capable integrations.
/// </summary>
public sealed class EmailIntegrations : IEmailIntegrations
{
    private readonly IReadOnlyList<IEmailIntegration> _available;

    public EmailIntegrations(
        IntegrationsContext integrations,
        Func<string, string> resolveSecretByName,
        EmailTransportFactory? transportFactory = null)
    {
        // A supplied factory replaces the default MailKit transport.
        var factory = transportFactory ?? (connection => new MailKitEmailTransport(connection));
        var available = new List<IEmailIntegration>();
        // Disabled and non-email integrations are skipped, and email integrations whose account is
        // not ImapSmtpEmailAccount are dropped because Create returns null. Order follows the
        // context.
        available.AddRange(integrations.Integrations
            .Where(i => i.Enabled && i.Type == IntegrationType.Email)
            .Select(i => Create(i, resolveSecretByName, factory))
            .OfType<IEmailIntegration>());
        this._available = available.AsReadOnly();
    }

    /// The email-capable integrations.
    public IReadOnlyList<IEmailIntegration> Available => this._available;

    /// <summary>
    /// The id match is ordinal and case-sensitive; with duplicate ids the first in context order
    /// wins.
    /// </summary>
    public IEmailIntegration? Get(string id) => this._available.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The integrations a test slot runs with: the current context, secrets from the run's
    /// injected snapshot first and from the worker's own environment after it. An
    /// integration whose named secret is in neither is being tested without it — a user
    /// error, and the transport's authentication failure is what explains it.
    /// </summary>
    public static EmailIntegrations ForRun(
        IntegrationsContext? integrations,
        IReadOnlyDictionary<string, string> secrets) =>
        new(
            integrations ?? IntegrationsContext.Empty,
            name => secrets.TryGetValue(name, out var value) && value.Length > 0
                ? value
                : Environment.GetEnvironmentVariable(name) ?? "");

    private static IEmailIntegration? Create(
        Integration integration, Func<string, string> resolveSecretByName,
        EmailTransportFactory transportFactory) =>
        integration.Account is ImapSmtpEmailAccount imapSmtp
            ? new ImapSmtpEmailIntegration(integration, imapSmtp, resolveSecretByName, transportFactory)
            : null;
}
