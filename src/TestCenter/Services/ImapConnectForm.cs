namespace BridaVan.TestCenter.Services;

/// <summary>
/// The values the connect dialog's account form gathers — shared by browser and MAUI shell, the
/// shell turns it into SMTP settings and a stored IMAP credential during the credential test.
/// </summary>
public sealed record ImapConnectForm(
    string Email,
    string DisplayName,
    string ImapHost,
    int ImapPort,
    string SmtpHost,
    int SmtpPort,
    string Username,
    string Password);
