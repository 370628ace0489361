using System.Net.Http;
using System.Text;
using BridaVan.App.Http;
using BridaVan.Shared.Clients;
using BridaVan.Shared.Models;

namespace BridaVan.Run.Headless;

/// <summary>
/// The configured BridaVan workspace, as the CLI's convention: the name or the id of one of the account's workspaces.
/// </summary>
/// <remarks>
/// The value is checked against the signed-in account before it is stored: an unknown workspace is a fix-up rather
/// than a failure at run time.
/// </remarks>
internal sealed class CliWorkspace
{
    public const string Key = "workspace";
    public const string Description =
        "The BridaVan workspace the CLI runs in and bills to: a name or an id of the signed-in account.";

    private const int JwtParts = 3;
    private const int Base64Block = 4;

    private readonly CliLoginStore store;
    private readonly string workspaceEndpoint;
    private readonly HttpMessageHandler? http;

    /// <summary>The value that was last checked, and how it turned out -- so the same value is checked once.</summary>
    private (string Value, WorkspaceMembershipDto Membership)? _checked;

    public CliWorkspace(CliLoginStore store, string workspaceEndpoint, HttpMessageHandler? http = null)
    {
        this.store = store;
        this.workspaceEndpoint = workspaceEndpoint;
        this.http = http;
    }

    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        CliLogin? login = await store.LoadAsync().ConfigureAwait(false);

        return login?.WorkspaceName;
    }

    public async Task ValidateAsync(string? value, CancellationToken cancellationToken = default)
    {
        if (value == null)
            throw new CliConfigException("The workspace cannot be unset: 'bridavan logout' signs the CLI out.");

        CliLogin login = await store.LoadAsync().ConfigureAwait(false)
                         ?? throw new CliConfigException("The CLI is not signed in, so it has no workspace to switch: "
                                                         + "run 'bridavan login'.");

        IReadOnlyList<WorkspaceMembershipDto> memberships =
            await MembershipsAsync(login, cancellationToken).ConfigureAwait(false);
        // The verdict is remembered with its value so that WriteAsync can skip a second round trip
        // for the same value.
        _checked = (value, Pick(memberships, value, login.Email));
    }

    public async Task WriteAsync(string? value, CancellationToken cancellationToken = default)
    {
        // `ValidateAsync` reported on this same value when the caller asked first; don't check it again.
        if (_checked?.Value != value || value == null)
            await ValidateAsync(value, cancellationToken).ConfigureAwait(false);

        // Reached only after a successful check, so the membership is the one matching this value;
        // a check that failed has already thrown.
        if (_checked is not var (_, membership))
            return;

        string name = NameOf(membership);
        // A login removed between the check and the write stays removed: the change returns null
        // for an absent login instead of recreating it.
        await store.UpdateAsync(
            current => current == null
                           ? null
                           : current with { WorkspaceId = membership.WorkspaceId, WorkspaceName = name },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The account's membership the value names, by id or by name.</summary>
    private static WorkspaceMembershipDto Pick(
        IReadOnlyList<WorkspaceMembershipDto> memberships, string value, string? email) =>
        memberships.FirstOrDefault(m => m.WorkspaceId.ToString() == value
                                        || string.Equals(m.Workspace?.Name, value, StringComparison.OrdinalIgnoreCase))
        ?? throw new CliConfigException(
               $"The account{Account(email)} does not belong to a workspace '{value}'. "
               + $"Yours: {string.Join(", ", memberships.Select(NameOf))}.");

    /// <summary>
    /// A membership without workspace details falls back to its id, so both the listing and the
    /// stored name are never empty.
    /// </summary>
    private static string NameOf(WorkspaceMembershipDto membership) =>
        membership.Workspace?.Name ?? membership.WorkspaceId.ToString();

    private async Task<IReadOnlyList<WorkspaceMembershipDto>> MembershipsAsync(
        CliLogin login, CancellationToken cancellationToken)
    {
        CliSession session = new(store, login, new CliAuth0(login.Authority, login.ClientId, http));
        string accessToken;
        try
        {
            accessToken = await session.AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationException e)
        {
            // Sign-in and network failures are rethrown as configuration errors so the caller
            // reports them the same way as an unknown workspace.
            throw new CliConfigException(e.Message);
        }
        catch (HttpRequestException e)
        {
            throw new CliConfigException("BridaVan could not be reached to renew the CLI's sign-in: " + e.Message);
        }

        // The stored UserId wins; the token's subject is only the fallback, and a login with
        // neither cannot be checked against any workspace.
        string userId = login.UserId ?? SubjectOf(login.AccessToken)
                        ?? throw new CliConfigException(
                               "The CLI's sign-in does not name its account: run 'bridavan login' again.");

        using HttpClient api = AppHttp.Client().WithHandler(http ?? new HttpClientHandler(), http == null)
                                      .WithBaseAddress(new Uri(workspaceEndpoint)).Build();
        try
        {
            WorkspaceMembershipCollectionWithCountDto memberships = await new WorkspaceMembershipsClient(
                api, new() { AuthorizationHeader = accessToken }).ListAsync(
                [userId], null, [Key], cancellationToken).ConfigureAwait(false);

            return memberships.Data;
        }
        catch (HttpRequestException e)
        {
            throw new CliConfigException("BridaVan could not be reached to list the account's workspaces: "
                                         + e.Message);
        }
    }

    private static string Account(string? email) => email == null ? "" : " " + email;

    /// <summary>The account a token was issued to, from its body.</summary>
    /// <remarks>Read rather than verified: the body is only here to name the account the request is for.</remarks>
    internal static string? SubjectOf(string accessToken)
    {
        string[] parts = accessToken.Split('.');
        // Anything that does not split into exactly three dot-separated parts is treated as having
        // no subject, not as an error.
        if (parts.Length != JwtParts)
            return null;

        try
        {
            string body = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url bodies come unpadded, and Convert.FromBase64String needs a multiple of
            // four characters: a 22-character body gets 2 '=' added, and a 24-character body gets
            // none, because the outer modulo turns 4 into 0.
            body = body.PadRight(body.Length + (Base64Block - body.Length % Base64Block) % Base64Block, '=');

            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(
                Encoding.UTF8.GetString(Convert.FromBase64String(body)));

            // A body that parses but is not an object, or whose "sub" is missing or not a string,
            // names no account and yields null rather than an exception.
            return document.RootElement is { ValueKind: System.Text.Json.JsonValueKind.Object }
                          && document.RootElement.TryGetProperty("sub", out System.Text.Json.JsonElement sub)
                          && sub.ValueKind == System.Text.Json.JsonValueKind.String
                       ? sub.GetString()
                       : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
