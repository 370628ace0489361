using BridaVan.AppData.Auth;
using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Run.Headless;

/// <summary>
/// Who the CLI is when it asks the hub to mint inference tokens. The token is null when the
/// credentials are a login's.
/// </summary>
internal sealed record CliHubCredentials(string WorkspaceId, string? Token, string Source, bool BridaVanEmployee = false)
{
    public const string EnvironmentSource = "BRIDAVAN_WORKSPACE_ID and BRIDAVAN_TOKEN";
    public const string StoredSource = "inference.workspaceId and inference.token";
    public const string LoginSource = "bridavan login";

    private const string TokenPath = "inference.token";

    /// <summary>Non-null when this identity comes from <c>bridavan login</c>.</summary>
    public CliSession? Session { get; init; }

    /// <summary>The access token is already in hand: no login session stands behind it.</summary>
    public bool IsAccessToken => Session is null;

    /// <summary>Who the request is for. A workspace id with a token from the configuration wins;
    /// otherwise the saved login, if any.</summary>
    public static async Task<CliHubCredentials?> ReadAsync(CliConfiguration app, CliLoginStore? loginStore)
    {
        InferenceConfig? inference = app.Config.Get<InferenceConfig>();
        string? workspaceId = inference?.WorkspaceId;
        string? token = inference?.Token;
        // Configured credentials win only when both are present and the token is non-empty; an
        // empty token falls through to the saved login.
        if (workspaceId is not null && token is { Length: > 0 })
        {
            return new CliHubCredentials(workspaceId, token, SourceOf(app.Resolved));
        }
        // Without a login store, only configured credentials can apply.
        CliLogin? login = loginStore is null ? null : await LoadLoginAsync(loginStore).ConfigureAwait(false);
        return login is null
            ? null
            : new CliHubCredentials(login.WorkspaceId.ToString(), Token: null, LoginSource, login.BridaVanEmployee)
            {
                Session = new CliSession(loginStore!, login),
            };
    }

    /// <summary>The entitlement the hub should price this identity at: the inference API without
    /// credentials, staff for an employee, customer otherwise.</summary>
    public static ModelEntitlement EntitlementOf(CliHubCredentials? hub) =>
        hub is null ? ModelEntitlement.InferenceApi : hub.BridaVanEmployee ? ModelEntitlement.Staff : ModelEntitlement.Customer;

    /// <summary>Where <c>inference.token</c> resolved from.</summary>
    private static string SourceOf(ResolvedConfig? resolved) => resolved?.SourceOf(TokenPath) switch
    {
        ConfigSource.Environment or ConfigSource.Remote => StoredSource,
        _ => EnvironmentSource,
    };

    /// <summary>Read the saved login; a failure the boundary tolerates becomes a configuration error.</summary>
    private static async Task<CliLogin?> LoadLoginAsync(CliLoginStore store)
    {
        try
        {
            return await store.LoadAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The trailing period is trimmed so a message that already ends in one does not end up
            // with two before the keychain hint.
            throw new CliConfigException(
                "The CLI's sign-in could not be read: " + exception.Message.TrimEnd('.') + "."
                + CliAccount.KeychainHint);
        }
    }
}
