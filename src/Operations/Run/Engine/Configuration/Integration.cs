using System.Diagnostics.CodeAnalysis;
using BridaVan.Configuration;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// A credential stored in the engine profile that the agent can act on
/// behalf of — an email account, today.
/// </summary>
public sealed record Integration
{
    /// <summary>Unique ID of this integration, stable across renames.</summary>
    public required string Id { get; init; }

    /// <summary>Which integration kind this is.</summary>
    public required IntegrationType Type { get; init; }

    /// <summary>Name shown in the tray UI.</summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Whether this integration may appear in the Create-Run form's
    /// integration picker. Disabled integrations stay in the file but are
    /// excluded from that picker.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The email account this integration logs in with.</summary>
    public required EmailAccount Account { get; init; }

    /// <summary>
    /// The OS-keychain secret names referenced by the account's passwords,
    /// without duplicates; never a plaintext value. Empty for non-email
    /// integrations.
    /// </summary>
    public IReadOnlyList<string> GetPasswordSecretNames() =>
        Servers()
            .Select(server => server.Auth is UsernamePasswordMailServerAuth usernamePassword
                ? usernamePassword.Password
                : null)
            .Select(SecretRef.OsKeychainNameOf)
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => name!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Every <see cref="MailServer"/> the account defines (IMAP then SMTP,
    /// whichever are set); empty for non-email integrations.
    /// </summary>
    public IEnumerable<MailServer> Servers()
    {
        // Only ImapSmtpEmailAccount defines servers. Any other account kind yields nothing, so
        // GetPasswordSecretNames is empty.
        if (Account is ImapSmtpEmailAccount imapSmtp)
        {
            // OfType drops unset servers and keeps the order IMAP then SMTP. When both share one
            // secret, GetPasswordSecretNames returns that name once.
            return new[] { imapSmtp.Imap, imapSmtp.Smtp }.OfType<MailServer>();
        }

        return [];
    }
}
