using System.Net.Http;
using System.Security.Claims;
using BridaVan.App.Http;
using BridaVan.AppData.Auth;
using BridaVan.AppData.Settings;
using BridaVan.AppData.Storage;
using BridaVan.Desktop.Core.Auth;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Clients;
using BridaVan.Shared.Models;
using IdentityModel.Client;
using IdentityModel.OidcClient;

namespace BridaVan.Run.Headless;

/// <summary>
/// The CLI's BridaVan account on this system: <c>bridavan login</c> signs in (in the browser, or with a device code
/// where no browser can open) and picks the workspace the CLI runs in, <c>bridavan logout</c> revokes and removes the
/// sign-in. The sign-in is kept in the system's credential store under <see cref="CliLoginStore.Key"/>.
/// </summary>
/// <param name="Console">Where the account commands report.</param>
/// <param name="Logins">The stored login.</param>
/// <param name="Settings">The sign-in service and the hub the CLI talks to.</param>
/// <param name="Licensed">Whether this system holds a licence, which signing in or out leaves in place.</param>
/// <param name="Http">The handler every request goes through; the system's by default.</param>
/// <param name="Browser">The browser sign-in; the system browser with a loopback redirect by default.</param>
/// <param name="Variable">Reads an environment variable, to tell whether a browser can open.</param>
/// <param name="Clock">The time the sign-in's lifetime is counted from.</param>
internal sealed record CliAccount(
    CliConsole Console,
    CliLoginStore Logins,
    CliAppSettings Settings,
    bool Licensed,
    HttpMessageHandler? Http = null,
    CliBrowserSignIn? Browser = null,
    Func<string, string?>? Variable = null,
    TimeProvider? Clock = null)
{
    /// <summary>How long before its end a sign-in is warned of.</summary>
    public static readonly TimeSpan EndWarning = TimeSpan.FromDays(7);

    /// <summary>What to try when the credential store refused: on macOS, a Keychain locked in this session.</summary>
    public static string KeychainHint => OperatingSystem.IsMacOS()
        ? " If the macOS Keychain is locked in this session (over SSH, say), unlock it with 'security unlock-keychain'."
        : "";

    /// <summary>The stored login of this user; <c>null</c> where the system keeps no credential store (off Windows and macOS).</summary>
    public static CliLoginStore? Store() => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? new CliLoginStore(AppDataStores.Secure(), SettingsLock.InAppData())
        : null;

    /// <summary>A day as the CLI names it.</summary>
    public static string Day(DateTimeOffset at) => at.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Signs in and stores the login, in <paramref name="workspace"/> (a name or an id) or the account's only one; with
    /// several and none named, <paramref name="interactive"/> asks which. Exit 0 signed in, 2 no workspace could be
    /// picked, 3 the sign-in was refused or the hub could not be reached, 130 cancelled.
    /// </summary>
    public async Task<int> LoginAsync(string? workspace, bool useDeviceCode, bool interactive, TextReader input,
        CancellationToken cancellationToken)
    {
        var variable = Variable ?? Environment.GetEnvironmentVariable;
        CliAuth0Outcome outcome;
        try
        {
            outcome = useDeviceCode || !CliBrowser.CanOpen(variable)
                ? await DeviceCodeAsync(cancellationToken).ConfigureAwait(false)
                : await (Browser ?? SystemBrowserAsync)(Settings, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Console.Error("The sign-in was cancelled.");
            return 130;
        }
        catch (HttpRequestException exception)
        {
            Console.Error($"The sign-in service could not be reached: {exception.Message}");
            return 3;
        }

        if (outcome.Tokens is not { } tokens)
        {
            if (outcome.Error is not null)
                Console.Error($"The sign-in did not complete: {outcome.Description ?? outcome.Error}.");
            return 3;
        }

        var email = tokens.User?.FindFirst("email")?.Value ?? tokens.User?.FindFirst(ClaimTypes.Email)?.Value;
        var userId = tokens.User?.FindFirst("sub")?.Value ?? CliWorkspace.SubjectOf(tokens.AccessToken);
        if (userId is null)
        {
            Console.Error("The sign-in does not name its account.");
            return 3;
        }

        IReadOnlyList<WorkspaceMembershipDto> memberships;
        try
        {
            memberships = await MembershipsAsync(userId, tokens.AccessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            Console.Error($"BridaVan could not be reached to list the account's workspaces: {exception.Message}");
            return 3;
        }

        var (membership, exit) = await PickAsync(memberships, workspace, email, interactive, input, cancellationToken).ConfigureAwait(false);
        if (membership is null)
            return exit;

        var endsAt = (Clock ?? TimeProvider.System).GetUtcNow() + Settings.SignInLifetime;
        var name = membership.Workspace?.Name ?? membership.WorkspaceId.ToString();
        var login = new CliLogin(Settings.Authority, Settings.ClientId, tokens.RefreshToken, tokens.AccessToken,
            tokens.ExpiresAt, email, BridaVanEmployee.Is(tokens.User), membership.WorkspaceId, name, endsAt, userId);
        var previous = await Logins.ReplaceAsync(login, cancellationToken).ConfigureAwait(false);

        // The sign-in replaced is revoked, so it cannot be used any more from wherever it was copied.
        if (previous is not null && previous.RefreshToken != login.RefreshToken)
            await new CliAuth0(previous.Authority, previous.ClientId, Http).RevokeAsync(previous.RefreshToken, cancellationToken).ConfigureAwait(false);

        Console.Info($"Signed in{(email is null ? "" : " as " + email)}, workspace {name}, until {Day(endsAt)}.");
        return 0;
    }

    /// <summary>Revokes the stored sign-in and removes it. Exit 0, also when there was none.</summary>
    public async Task<int> LogoutAsync(CancellationToken cancellationToken)
    {
        var removed = await Logins.RemoveAsync(async login =>
        {
            // A refusal to revoke does not keep the login: signing out of this system is what was asked.
            if (await new CliAuth0(login.Authority, login.ClientId, Http).RevokeAsync(login.RefreshToken, cancellationToken).ConfigureAwait(false) is { } refusal)
                Console.Warning($"The sign-in service did not revoke the sign-in ({refusal}); it is removed from this system all the same.");
        }, cancellationToken).ConfigureAwait(false);

        Console.Info(removed is null
            ? "The CLI was not signed in."
            : $"Signed out{(removed.Email is null ? "" : " " + removed.Email)}.");
        if (Licensed)
            Console.Info("The licence on this system stays in place.");
        return 0;
    }

    /// <summary>The device flow: the code is shown to be confirmed on any device, then the sign-in service is polled.</summary>
    private async Task<CliAuth0Outcome> DeviceCodeAsync(CancellationToken cancellationToken)
    {
        var auth0 = new CliAuth0(Settings.Authority, Settings.ClientId, Http, clock: Clock);
        var (code, failure) = await auth0.StartDeviceAsync(Settings.Audience, cancellationToken).ConfigureAwait(false);
        if (code is null)
        {
            Console.Error($"The sign-in service refused to start the sign-in: {failure}.");
            return new CliAuth0Outcome(null, null);
        }

        Console.Info($"To sign in, open {code.VerificationUriComplete ?? code.VerificationUri} and confirm the code {code.UserCode}.");
        return await auth0.PollDeviceAsync(code, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The browser flow: authorization code with PKCE, back on the loopback redirect.</summary>
    private static async Task<CliAuth0Outcome> SystemBrowserAsync(CliAppSettings settings, CancellationToken cancellationToken)
    {
        var client = new OidcClient(new OidcClientOptions
        {
            Authority = settings.Authority,
            ClientId = settings.ClientId,
            Scope = CliAuth0.Scopes,
            RedirectUri = settings.RedirectUri.ToString(),
            Browser = new SystemBrowser(settings.RedirectUri, settings.OnboardingForwardBaseUrl),
        });
        var result = await client.LoginAsync(
            new LoginRequest { FrontChannelExtraParameters = new Parameters { { "audience", settings.Audience } } },
            cancellationToken).ConfigureAwait(false);
        return result.IsError || result.RefreshToken is null
            ? new CliAuth0Outcome(null, result.Error ?? "no_refresh_token", result.ErrorDescription)
            : new CliAuth0Outcome(new CliTokens(result.AccessToken, result.RefreshToken, result.AccessTokenExpiration, result.User), null);
    }

    private async Task<IReadOnlyList<WorkspaceMembershipDto>> MembershipsAsync(string userId, string accessToken,
        CancellationToken cancellationToken)
    {
        using HttpClient api = AppHttp.Client().WithHandler(Http ?? new HttpClientHandler(), Http == null)
            .WithBaseAddress(new Uri(Settings.WorkspaceEndpoint)).Build();
        var memberships = await new WorkspaceMembershipsClient(api, new() { AuthorizationHeader = accessToken })
            .ListAsync([userId], null, [CliWorkspace.Key], cancellationToken).ConfigureAwait(false);
        return memberships.Data;
    }

    /// <summary>The workspace the login runs in, or the exit code for why none could be picked.</summary>
    private async Task<(WorkspaceMembershipDto? Membership, int Exit)> PickAsync(IReadOnlyList<WorkspaceMembershipDto> memberships,
        string? workspace, string? email, bool interactive, TextReader input, CancellationToken cancellationToken)
    {
        static string NameOf(WorkspaceMembershipDto m) => m.Workspace?.Name ?? m.WorkspaceId.ToString();
        var account = email is null ? "The account" : "The account " + email;

        if (memberships.Count == 0)
        {
            Console.Error($"{account} belongs to no BridaVan workspace: create one in the BridaVan Hub first.");
            return (null, 3);
        }

        if (workspace is not null)
        {
            var named = memberships.FirstOrDefault(m => m.WorkspaceId.ToString() == workspace
                || string.Equals(m.Workspace?.Name, workspace, StringComparison.OrdinalIgnoreCase));
            if (named is null)
                Console.Error($"{account} does not belong to a workspace '{workspace}'. Yours: {string.Join(", ", memberships.Select(NameOf))}.");
            return (named, 2);
        }

        if (memberships.Count == 1)
            return (memberships[0], 0);

        if (!interactive)
        {
            Console.Error($"{account} belongs to several workspaces: name one with --workspace ({string.Join(", ", memberships.Select(NameOf))}).");
            return (null, 2);
        }

        var (picked, answer, given) = await CliPrompt.PickAsync(
            new CliPrompt.Choices<WorkspaceMembershipDto>(memberships, "Which workspace does the CLI run in?", "Workspace",
                NameOf, m => m.WorkspaceId.ToString()),
            Console, input, cancellationToken).ConfigureAwait(false);
        if (answer == CliPrompt.Answer.Canceled)
            return (null, 130);
        if (picked is null)
            Console.Error($"'{given}' names none of the workspaces.");
        return (picked, 2);
    }
}
