namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// One mail provider preset: the server defaults an email account form autofills, so a
/// person never has to look up IMAP/SMTP host strings.
/// </summary>
/// <param name="Key">The preset's dropdown key (<see cref="MailProviderPresets.Find"/>
/// looks a preset up by exact match against these).</param>
/// <param name="Label">The human-facing provider name.</param>
/// <param name="ImapHost">The provider's IMAP server host — the autofill target.</param>
/// <param name="ImapPort">The provider's IMAP port — the autofill target.</param>
/// <param name="SmtpHost">The provider's SMTP server host — the autofill target.</param>
/// <param name="SmtpPort">The provider's SMTP port — the autofill target.</param>
public sealed record MailPreset(
    string Key,
    string Label,
    string ImapHost,
    int ImapPort,
    string SmtpHost,
    int SmtpPort)
{
    /// <summary>
    /// Whether this preset is the "Custom" escape hatch (empty autofill) — the form keeps
    /// its fields fully open instead of overwriting them on a pick.
    /// </summary>
    public bool IsCustom => ImapHost.Length == 0;
}

/// <summary>
/// The preset list for the email account form's provider dropdown. "Custom" is the
/// always-last escape hatch: empty autofill, so the person types their own host pair.
/// </summary>
public static class MailProviderPresets
{
    /// <summary>Key of the always-last escape-hatch preset — the person's own host pair.</summary>
    public const string CustomKey = "custom";

    /// <summary>The common IMAP-over-TLS port.</summary>
    private const int DefaultImapTlsPort = 993;

    /// <summary>The common SMTP submission port with STARTTLS.</summary>
    private const int DefaultSmtpStartTlsPort = 587;

    /// <summary>The common SMTP-over-TLS port.</summary>
    private const int DefaultSmtpTlsPort = 465;

    /// <summary>The port of the "Custom" preset, which autofills nothing.</summary>
    private const int UnsetPort = 0;

    /// <summary>The preset in <paramref name="key"/>'s slot, or "Custom" when it isn't one.</summary>
    public static MailPreset Find(string key) =>
        All.FirstOrDefault(p => p.Key == key) ?? All.First(p => p.Key == CustomKey);

    /// <summary>Every preset, "Custom" last.</summary>
    public static IReadOnlyList<MailPreset> All { get; } =
    [
    new MailPreset("gmail", "Gmail", "imap.gmail.com", DefaultImapTlsPort,
            "smtp.gmail.com", DefaultSmtpStartTlsPort),
    new MailPreset("outlook", "Outlook.com / Office 365", "outlook.office365.com", DefaultImapTlsPort,
            "smtp.office365.com", DefaultSmtpStartTlsPort),
    new MailPreset("yahoo", "Yahoo Mail", "imap.mail.yahoo.com", DefaultImapTlsPort,
            "smtp.mail.yahoo.com", DefaultSmtpTlsPort),
    new MailPreset("icloud", "iCloud Mail", "imap.mail.me.com", DefaultImapTlsPort,
            "smtp.mail.me.com", DefaultSmtpStartTlsPort),
    new MailPreset("fastmail", "Fastmail", "imap.fastmail.com", DefaultImapTlsPort,
            "smtp.fastmail.com", DefaultSmtpTlsPort),
        new MailPreset("custom", "Custom (enter servers manually)", "", UnsetPort, "", UnsetPort),
    ];
}
