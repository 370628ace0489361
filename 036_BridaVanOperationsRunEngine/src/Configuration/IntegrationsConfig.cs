using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// An operation's loaded <c>utils/integrations.json</c>. The configured mail/chat integrations,
/// each carrying the account it uses; <c>default</c> (<see cref="DefaultId"/>) is the one a bare
/// <c>integration: gemini</c> refers to. The load-time mirror of <see cref="EnvironmentsConfig"/>:
/// <see cref="Load"/> reads, <see cref="Save"/> writes, <see cref="With"/> replaces one entry — so
/// the wizard, a future edit and validation share one disk format.
/// </summary>
public sealed class IntegrationsConfig
{
    public IReadOnlyList<Integration> Integrations { get; init; } = [];

    /// <summary>
    /// Problems met while loading — e.g. a malformed file; empty for a healthy file. Dropped by
    /// <see cref="Save"/> (recomputed on load). Empty for a missing file.
    /// </summary>
    public IReadOnlyList<string> Notices { get; init; } = [];

    public const string RelativePath = "utils/integrations.json";

    /// <summary>The on-disk <c>type</c> for the one account kind there is.</summary>
    private const string ImapSmtpAccountType = "imap-smtp-email-account";

    /// <summary>The on-disk <c>kind</c> for the one auth there is.</summary>
    private const string UsernamePasswordAuthKind = "username-password";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Reads <c>utils/integrations.json</c> from an operation project root.</summary>
    public static IntegrationsConfig Load(string projectRoot)
    {
        var path = PathOf(projectRoot);
        if (!File.Exists(path))
        {
            return new IntegrationsConfig();
        }

        try
        {
            // A file holding just JSON null deserializes to null and yields an empty list rather
            // than a notice. Only JsonException is caught, so I/O errors still propagate.
            var dto = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOptions);
            return new IntegrationsConfig
            {
                Integrations = (dto?.Integrations ?? [])
                    .Select(ToIntegration)
                    .OfType<Integration>()
                    .ToList(),
            };
        }
        catch (JsonException)
        {
            return new IntegrationsConfig
            {
                Notices = ["Ignored a malformed utils/integrations.json — no integrations were loaded."],
            };
        }
    }

    /// <summary>
    /// An entry survives only with a non-blank id, a type naming an IntegrationType member (any
    /// case) and a readable account. A missing enabled flag means enabled.
    /// </summary>
    private static Integration? ToIntegration(IntegrationDto dto) =>
        !string.IsNullOrWhiteSpace(dto.Id)
        && Enum.TryParse<IntegrationType>(dto.Type, ignoreCase: true, out var type)
        && ToAccount(dto.Account) is { } account
            ? new Integration { Id = dto.Id!, Type = type, DisplayName = dto.DisplayName, Enabled = dto.Enabled ?? true, Account = account }
            : null;

    /// <summary>
    /// The account type must match exactly, case included. A bad IMAP or SMTP block leaves that
    /// server null instead of dropping the whole account.
    /// </summary>
    private static EmailAccount? ToAccount(AccountDto? dto) =>
        dto is { Email: { } email }
        && dto.Type == ImapSmtpAccountType
            ? new ImapSmtpEmailAccount { Email = email, Imap = ToServer(dto.Imap, 993), Smtp = ToServer(dto.Smtp, 587) }
            : null;

    /// <summary>
    /// A missing port falls back to the caller's default: 993 for IMAP, 587 for SMTP. A missing
    /// host or unusable auth nulls the server.
    /// </summary>
    private static MailServer? ToServer(ServerDto? dto, int defaultPort) =>
        dto is { Host: { } host, Auth: { } auth } && ToAuth(auth) is { } mailAuth
            ? new MailServer { Host = host, Port = dto.Port ?? defaultPort, Auth = mailAuth }
            : null;

    /// <summary>
    /// The kind is compared case-sensitively, and both credentials must be present.
    /// </summary>
    private static MailServerAuth? ToAuth(AuthDto? dto) =>
        dto is { Kind: UsernamePasswordAuthKind, Username: { } username, Password: { } password }
            ? new UsernamePasswordMailServerAuth { Username = username, Password = password }
            : null;

    /// <summary>
    /// Writes this configuration to <c>utils/integrations.json</c> in an operation project root,
    /// replacing whatever file is there.
    /// </summary>
    public void Save(string projectRoot)
    {
        // Type is written camelCase, which Load reads back because it parses ignoring case. An
        // empty display name becomes null and is left out of the file. Notices are never written.
        var dto = new FileDto(Integrations.Select(i => new IntegrationDto(
                i.Id,
                JsonNamingPolicy.CamelCase.ConvertName(i.Type.ToString()),
                i.DisplayName is { Length: > 0 } display ? i.DisplayName : null,
                i.Enabled,
                ToAccountDto(i.Account)))
            .ToList());

        var path = PathOf(projectRoot);
        // Creates the utils folder first, so the first save into a fresh project doesn't fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    /// <remarks>
    /// Throws <see cref="NotSupportedException"/> for a kind <see cref="ToAccount"/> can read but
    /// this doesn't know how to write yet — new kinds fail loudly rather than silently failing to
    /// save their own configuration.
    /// </remarks>
    private static AccountDto ToAccountDto(EmailAccount account) =>
        account switch
        {
            ImapSmtpEmailAccount imapSmtp => new AccountDto(
                ImapSmtpAccountType,
                imapSmtp.Email,
                ToServerDto(imapSmtp.Imap),
                ToServerDto(imapSmtp.Smtp)),
            _ => throw new NotSupportedException(
                $"No on-disk mapping for {account.GetType().Name} — add its discriminator here."),
        };

    /// <summary>
    /// Lets callers that pass a non-null server use the result without a null check.
    /// </summary>
    [return: NotNullIfNotNull(nameof(server))]
    private static ServerDto? ToServerDto(MailServer? server) =>
        server is null
            ? null
            : new ServerDto(server.Host, server.Port, ToAuthDto(server.Auth));

    /// <summary>
    /// Every auth kind ToAuth can produce needs an arm here, or saving throws.
    /// </summary>
    private static AuthDto ToAuthDto(MailServerAuth? auth) =>
        auth switch
        {
            UsernamePasswordMailServerAuth up => new AuthDto(UsernamePasswordAuthKind, up.Username, up.Password),
            _ => throw new NotSupportedException(
                $"No on-disk mapping for {auth!.GetType().Name} — add its discriminator here."),
        };

    /// <summary>The configuration with <paramref name="id"/>'s entry replaced by <paramref name="integration"/>
    /// (<c>null</c> deletes it), appended if missing.</summary>
    public IntegrationsConfig With(string id, Integration? integration)
    {
        // Ordinal match removes every entry with this id, duplicates included. A replacement goes
        // to the end, so it doesn't keep its old position.
        var integrations = Integrations.Where(i => !string.Equals(i.Id, id, StringComparison.Ordinal));
        return new IntegrationsConfig
        {
            Integrations = [.. integration is null ? integrations : integrations.Append(integration)],
            Notices = Notices,
        };
    }

    private static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "integrations.json");

    private sealed record FileDto(List<IntegrationDto> Integrations);

    private sealed record IntegrationDto(string? Id, string? Type, string? DisplayName, bool? Enabled, AccountDto? Account);

    private sealed record AccountDto(string? Type, string? Email, ServerDto? Imap, ServerDto? Smtp);

    private sealed record ServerDto(string? Host, int? Port, AuthDto? Auth);

    private sealed record AuthDto(
        string? Kind,
        string? Username,
        [property: JsonConverter(typeof(SecretRefValueConverter))]
        string? Password);
}
