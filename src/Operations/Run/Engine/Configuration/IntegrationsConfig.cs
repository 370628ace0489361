using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Shared utils/integrations.json. Absence means "no integrations".
/// </summary>
public sealed class IntegrationsConfig
{
    public IReadOnlyList<Integration> Integrations { get; init; } = [];

    /// <summary>Warnings raised while loading the document.</summary>
    public IReadOnlyList<string> Notices { get; init; } = [];

    /// <summary>
    /// Must stay equal to the path PathOf builds.
    /// </summary>
    public const string RelativePath = "utils/integrations.json";

    /// <summary>On-disk discriminators for the account and auth shapes.</summary>
    private const string ImapSmtpAccountType = "imap-smtp-email-account";
    private const string UsernamePasswordAuthKind = "username-password";

    /// <summary>
    /// Shared by Load and Save so both read and write the same camelCase names; null members are
    /// omitted when written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Only JSON syntax or shape errors are caught; I/O failures such as a locked or unreadable
    /// file still propagate to the caller.
    /// </summary>
    public static IntegrationsConfig Load(string projectRoot)
    {
        var path = PathOf(projectRoot);
        // A missing file is the normal "no integrations" case and raises no notice.
        if (!File.Exists(path)) return new IntegrationsConfig();
        try
        {
            var file = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOptions);
            // A document whose integrations list is null loads as empty; unmappable entries are
            // dropped by OfType.
            return new IntegrationsConfig { Integrations = (file?.Integrations ?? []).Select(ToIntegration).OfType<Integration>().ToList() };
        }
        catch (JsonException)
        {
            // The whole file is rejected, so one corrupt byte hides every integration, but the
            // load still succeeds.
            return new IntegrationsConfig { Notices = ["Ignored a malformed utils/integrations.json — no integrations were loaded."] };
        }
    }

    // An entry that does not map — missing id, unknown type, account or auth kind — is skipped rather than failing
    // the load: a bad entry degrades to "connection not configured", exactly like an absent one.
    private static Integration? ToIntegration(IntegrationDto dto) =>
        !string.IsNullOrWhiteSpace(dto.Id)
        && Enum.TryParse<IntegrationType>(dto.Type, ignoreCase: true, out var type)
        && ToAccount(dto.Account) is { } account
            ? new Integration
            {
                Id = dto.Id,
                Type = type,
                DisplayName = dto.DisplayName,
                Enabled = dto.Enabled ?? true,
                Account = account,
            }
            : null;

    /// <summary>
    /// Ports default to 993 for IMAP and 587 for SMTP. A server that fails to map becomes null
    /// without dropping the account.
    /// </summary>
    private static EmailAccount? ToAccount(AccountDto? dto) =>
        dto is { Email: { } email, Type: ImapSmtpAccountType }
            ? new ImapSmtpEmailAccount { Email = email, Imap = ToServer(dto.Imap, 993), Smtp = ToServer(dto.Smtp, 587) }
            : null;

    /// <summary>
    /// An absent port falls back to the default. A missing host or auth, or an unknown auth kind,
    /// leaves this server null.
    /// </summary>
    private static MailServer? ToServer(ServerDto? dto, int defaultPort) =>
        dto is { Host: { } host, Auth: { } auth }
        && ToAuth(auth) is { } resolved
            ? new MailServer { Host = host, Port = dto.Port ?? defaultPort, Auth = resolved }
            : null;

    private static MailServerAuth? ToAuth(AuthDto? dto) =>
        dto is { Kind: UsernamePasswordAuthKind, Username: { } username, Password: { } password }
            ? new UsernamePasswordMailServerAuth { Username = username, Password = password }
            : null;

    /// <summary>
    /// Notices are never written; only integrations are persisted.
    /// </summary>
    public void Save(string projectRoot)
    {
        var file = new FileDto(
            Integrations: Integrations.Select(i => new IntegrationDto(
                i.Id,
                // JSON discriminators are camelCase; the C# enum is Pascal.
                JsonNamingPolicy.CamelCase.ConvertName(i.Type.ToString()),
                i.DisplayName is { Length: > 0 } ? i.DisplayName : null,
                i.Enabled,
                ToAccountDto(i.Account))).ToList());
        var path = PathOf(projectRoot);
        // Creates utils first so a save works in a project without that folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(file, JsonOptions));
    }

    private static AccountDto ToAccountDto(EmailAccount account) => account switch
    {
        ImapSmtpEmailAccount acc => new AccountDto(ImapSmtpAccountType, acc.Email, ToServerDto(acc.Imap), ToServerDto(acc.Smtp)),
        _ => throw new NotSupportedException($"No on-disk mapping for {account.GetType().Name} — add its discriminator here."),
    };

    private static ServerDto? ToServerDto(MailServer? server) =>
        server is null ? null : new ServerDto(server.Host, server.Port, ToAuthDto(server.Auth));

    private static AuthDto ToAuthDto(MailServerAuth auth) => auth switch
    {
        UsernamePasswordMailServerAuth up => new AuthDto(UsernamePasswordAuthKind, up.Username, up.Password),
        _ => throw new NotSupportedException($"No on-disk mapping for {auth.GetType().Name} — add its discriminator here."),
    };

    /// <summary>
    /// Removes every entry whose id matches ordinally, then appends the replacement at the end;
    /// null deletes. Notices carry over.
    /// </summary>
    public IntegrationsConfig With(string id, Integration? integration) =>
        new()
        {
            Integrations = [.. Integrations.Where(i => !string.Equals(i.Id, id, StringComparison.Ordinal)), .. integration is null ? Array.Empty<Integration>() : new[] { integration }],
            Notices = Notices,
        };

    private static string PathOf(string projectRoot) => Path.Combine(projectRoot, "utils", "integrations.json");

    // DTOs mirror utils/integrations.json: one entry per system, carrying its concrete server settings directly.
    // `type` is the discriminator that decides which concrete account shape applies; a server's port is optional and
    // falls back to a default, while its host and auth are required.

    private sealed record FileDto(List<IntegrationDto> Integrations);

    private sealed record IntegrationDto(string Id, string Type, string? DisplayName, bool? Enabled, AccountDto? Account);

    private sealed record AccountDto(string Type, string Email, ServerDto? Imap, ServerDto? Smtp);

    private sealed record ServerDto(string Host, int? Port, AuthDto? Auth);

    private sealed record AuthDto(
        string Kind,
        string Username,
        [property: JsonConverter(typeof(SecretRefValueConverter))] string Password);
}
