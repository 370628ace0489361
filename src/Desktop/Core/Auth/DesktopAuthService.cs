using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using BridaVan.AppData.Auth;
using BridaVan.App.Http;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Storage;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Configuration;

namespace BridaVan.Desktop.Core.Auth;

public sealed class DesktopAuthService : IAuthSession
{
    public sealed record LoginResult(bool Success, string? Error = null);

    private readonly OidcClientOptions _oidcOptions;
    private readonly Uri _authority;
    private readonly string _clientId;
    private readonly Uri _redirectUri;
    private readonly Uri _postLogoutRedirectUri;
    private readonly string _audience;
    private readonly bool _validateEndpoints;
    private readonly Func<IBrowser> _browserFactory;
    private readonly HttpMessageHandler? _backchannelHandler;
    private readonly VersionedStore<StoredTokens> _tokenStore;
    /// <summary>
    /// Used only for discovery and revocation; token requests go through the OidcClient and its own
    /// backchannel.
    /// </summary>
    private readonly HttpClient _httpClient = AppHttp.Client().Build();
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private readonly SemaphoreSlim _loginLock = new(1, 1);
    private string? _accessToken;
    private string? _refreshToken;
    private string? _idToken;
    private ClaimsPrincipal _user = new(new ClaimsIdentity());
    private DateTimeOffset _accessTokenExpiry = DateTimeOffset.MinValue;
    /// <summary>
    /// Refresh starts once fewer than 15 minutes remain. With an expiry at 10:00, a call at 9:46
    /// refreshes and one at 9:44 does not.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(15);
    /// <summary>
    /// After a failed refresh the old token is still handed out only while more than 6 minutes
    /// remain, so a token expiring at 10:00 survives an outage until 9:54.
    /// </summary>
    private static readonly TimeSpan MinimumUsableLifetime = TimeSpan.FromMinutes(6);

    public ClaimsPrincipal User => _user;
    public string? AccessToken => _accessToken;
    public bool IsAuthenticated => _user.Identity?.IsAuthenticated ?? false;
    public event Action? AuthStateChanged;

    event Action IAuthSession.Changed
    {
        add => AuthStateChanged += value;
        remove => AuthStateChanged -= value;
    }

    Task IAuthSession.LoginAsync(CancellationToken cancellationToken)
        => LoginAsync(cancellationToken);

    public DesktopAuthService(
        IConfiguration configuration,
        ISecureStorage secureStorage,
        Func<IBrowser> browserFactory,
        HttpMessageHandler? backchannelHandler = null)
    {
        _browserFactory = browserFactory;
        _backchannelHandler = backchannelHandler;
        _authority = new Uri(configuration["Auth0:Authority"]!);
        _clientId = configuration["Auth0:ClientId"]!;
        _audience = configuration["Auth0:Audience"]!;
        _redirectUri = new Uri(configuration["Auth0:RedirectUri"]!);
        _postLogoutRedirectUri = new Uri(configuration["Auth0:PostLogoutRedirectUri"]!);
        _validateEndpoints = configuration.GetValue("Auth0:ValidateEndpoints", false);
        var scope = configuration["Auth0:Scope"] ?? "openid profile email offline_access";
        _oidcOptions = new OidcClientOptions
        {
            Authority = _authority.ToString(),
            ClientId = _clientId,
            Scope = scope,
            RedirectUri = _redirectUri.ToString()
        };
        // The options here hold configuration only; each request builds a fresh client from them
        // with a new browser.
        _oidcOptions.Policy.Discovery.ValidateEndpoints = _validateEndpoints;
        _tokenStore = new VersionedStore<StoredTokens>(
            secureStorage,
            key: "auth_tokens",
            version: 1,
            serialize: tokens => System.Text.Json.JsonSerializer.Serialize(tokens),
            deserialize: (json, version) => version == 1
                ? System.Text.Json.JsonSerializer.Deserialize<StoredTokens>(json)
                : null);
    }

    private OidcClient CreateOidcClient()
    {
        var options = new OidcClientOptions
        {
            Authority = _oidcOptions.Authority,
            ClientId = _oidcOptions.ClientId,
            Scope = _oidcOptions.Scope,
            RedirectUri = _oidcOptions.RedirectUri,
            Browser = _browserFactory()
        };
        if (_backchannelHandler != null)
            options.BackchannelHandler = _backchannelHandler;
        options.Policy.Discovery.ValidateEndpoints = _validateEndpoints;
        return new OidcClient(options);
    }

    /// <summary>
    /// Attempts to restore a previous session from stored refresh token.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        // Holds the token lock so a concurrent GetValidAccessTokenAsync cannot refresh with the
        // same refresh token at the same time.
        await _tokenLock.WaitAsync();
        try
        {
            var tokens = await _tokenStore.LoadAsync();
            if (tokens == null) return false;

            _refreshToken = tokens.RefreshToken;
            _accessToken = tokens.AccessToken;
            _idToken = tokens.IdToken;

            // The stored access token is not trusted on its own: no expiry is stored, so the
            // session counts as restored only after a successful refresh sets one and the user.
            var restored = !string.IsNullOrEmpty(_refreshToken)
                && await RefreshTokensInternalAsync() == RenewalOutcome.Renewed;
            if (restored)
            {
                AuthStateChanged?.Invoke();
                return true;
            }

            // A failed restore, even from a network error, clears memory, while the stored tokens
            // stay in storage for the next start.
            ClearTokens();
            return false;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default) =>
        AuthorizeAsync(signUp: false, cancellationToken);

    /// <summary>
    /// Shows Auth0's sign-up page instead of the login page. Explicit, so the two entry points
    /// mean what they say; the loopback redirect and the token handling are the same path.
    /// </summary>
    public Task<LoginResult> SignUpAsync(CancellationToken cancellationToken = default) =>
        AuthorizeAsync(signUp: true, cancellationToken);

    /// <summary>
    /// The "screen_hint" Auth0 reads to start on its sign-up page (its URLs spell it signup).
    /// </summary>
    private const string ScreenHintParameter = "screen_hint";
    private const string SignUpScreenHint = "signup";

    private async Task<LoginResult> AuthorizeAsync(bool signUp, CancellationToken cancellationToken)
    {
        // Only one browser login at a time; a second caller waits and then returns early if the
        // first signed in.
        await _loginLock.WaitAsync(cancellationToken);
        try
        {
            // Already signed in: nothing to do.
            if (IsAuthenticated)
                return new LoginResult(true);

            var parameters = new Dictionary<string, string>
            {
                ["audience"] = _audience
            };
            if (signUp)
                parameters[ScreenHintParameter] = SignUpScreenHint;

            var oidcClient = CreateOidcClient();
            var loginRequest = new LoginRequest
            {
                FrontChannelExtraParameters = new Parameters(parameters)
            };

            var result = await oidcClient.LoginAsync(loginRequest, cancellationToken);

            if (result.IsError)
            {
                if (string.Equals(result.Error, "UserCancel", StringComparison.OrdinalIgnoreCase))
                    return new LoginResult(false); // user closed the browser — not an error
                if (string.Equals(result.Error, "Timeout", StringComparison.OrdinalIgnoreCase))
                    return new LoginResult(false, "Login timed out. Please sign in again.");
                return new LoginResult(false, result.ErrorDescription ?? result.Error ?? "Login failed.");
            }

            // The token lock is taken only around the state swap, so a refresh cannot interleave
            // with the new tokens being written.
            await _tokenLock.WaitAsync(cancellationToken);
            try
            {
                _accessToken = result.AccessToken;
                _refreshToken = result.RefreshToken;
                _idToken = result.IdentityToken;
                _user = result.User;
                _accessTokenExpiry = result.AccessTokenExpiration;
                await SaveTokensAsync();
            }
            finally
            {
                _tokenLock.Release();
            }

            // Raised outside both locks so handlers that ask for a token do not deadlock.
            AuthStateChanged?.Invoke();
            return new LoginResult(true);
        }
        catch (OperationCanceledException)
        {
            return new LoginResult(false);
        }
        catch (SocketException ex)
        {
            return new LoginResult(false, $"Could not start login listener on {_redirectUri.Host}:{_redirectUri.Port} (authority: {_authority}): {ex.Message}");
        }
        catch (TimeoutException)
        {
            return new LoginResult(false, "Login timed out. Please try again.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return new LoginResult(false, ex.Message);
        }
        finally
        {
            _loginLock.Release();
        }
    }

    public async Task SignOutAsync()
    {
        await _tokenLock.WaitAsync();
        try
        {
            // Revocation needs the refresh token, so it must run before ClearTokens.
            await RevokeRefreshTokenAsync();
            ClearTokens();
            await _tokenStore.RemoveAsync();
        }
        finally
        {
            _tokenLock.Release();
        }

        AuthStateChanged?.Invoke();
    }

    /// <summary>
    /// Fully logs out: revokes the session server-side and navigates the system browser
    /// to Auth0's logout endpoint which clears the browser's SSO cookie. A loopback
    /// listener captures the return-to navigation so the user sees a graceful completion.
    /// </summary>
    public async Task LogoutAsync()
    {
        await _tokenLock.WaitAsync();
        try
        {
            await RevokeRefreshTokenAsync();

            var authority = _authority.ToString().TrimEnd('/');
            var logoutUrl = $"{authority}/v2/logout?client_id={Uri.EscapeDataString(_clientId)}&returnTo={Uri.EscapeDataString(_postLogoutRedirectUri.ToString())}";

            try
            {
                // The listener is opened before the browser starts so the return-to redirect
                // cannot arrive before anyone listens.
                using var listener = new LoopbackHttpListener(_postLogoutRedirectUri.Port);

                Process.Start(new ProcessStartInfo(logoutUrl) { UseShellExecute = true });

                var expectedPath = _postLogoutRedirectUri.AbsolutePath;
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                while (true)
                {
                    var request = await listener.GetRequestAsync(timeoutCts.Token);
                    // Other requests, such as a favicon fetch, get 404 and the loop keeps waiting
                    // for the expected path until the 30 seconds run out.
                    if (!string.Equals(request.Path, expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        await request.RespondNotFoundAsync(timeoutCts.Token);
                        continue;
                    }

                    await request.RespondHtmlAsync(
                        "<html><body style=\"font-family:system-ui;display:flex;justify-content:center;padding:4rem\">" +
                        "<div style=\"text-align:center\"><h2>Logged out</h2><p>You can close this tab and return to the app.</p></div>" +
                        "</body></html>",
                        timeoutCts.Token);
                    break;
                }
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                // If the redirect doesn't arrive in time, local session is cleared anyway.
            }

            // Reached whether or not the browser returned, so the local session always ends.
            ClearTokens();
            await _tokenStore.RemoveAsync();
        }
        finally
        {
            _tokenLock.Release();
        }

        AuthStateChanged?.Invoke();
    }

    /// <summary>
    /// Revokes the current refresh token at Auth0 so the session cannot be reused.
    /// Best-effort: network failures do not block the local logout.
    /// </summary>
    private async Task RevokeRefreshTokenAsync()
    {
        if (string.IsNullOrEmpty(_refreshToken)) return;

        try
        {
            var discovery = await _httpClient.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
            {
                Address = _authority.ToString(),
                Policy = { ValidateEndpoints = _validateEndpoints }
            });

            if (!string.IsNullOrEmpty(discovery.RevocationEndpoint))
            {
                await _httpClient.RevokeTokenAsync(new TokenRevocationRequest
                {
                    Address = discovery.RevocationEndpoint,
                    ClientId = _clientId,
                    Token = _refreshToken
                });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SocketException or System.IO.IOException or TaskCanceledException)
        {
            // Revocation is best-effort; local sign-out must still complete.
        }
    }

    /// <summary>
    /// Returns a valid access token, or null if not authenticated.
    /// Refreshes the token if the existing one is expired or close to expiring.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync()
    {
        if (!IsAuthenticated) return null;

        // Checked before and after taking the lock: the first avoids locking on the common path,
        // the second skips a refresh another caller finished while this one waited.
        if (!NeedsRefresh()) return _accessToken;

        await _tokenLock.WaitAsync();
        try
        {
            if (!NeedsRefresh()) return _accessToken;

            if (string.IsNullOrEmpty(_refreshToken))
            {
                ClearTokens();
                AuthStateChanged?.Invoke();
                return null;
            }

            var outcome = await RefreshTokensInternalAsync();
            if (outcome == RenewalOutcome.Renewed)
                return _accessToken;

            // A failure that is not a refusal keeps the session while the current token is
            // still usable. A refusal, or a token past its usable lifetime, ends it.
            if (outcome == RenewalOutcome.Failed && IsUsable())
                return _accessToken;

            ClearTokens();
            AuthStateChanged?.Invoke();
            return null;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private bool NeedsRefresh() => _accessTokenExpiry - DateTimeOffset.UtcNow < RefreshSkew;
    private bool IsUsable() => !string.IsNullOrEmpty(_accessToken)
        && _accessTokenExpiry - DateTimeOffset.UtcNow > MinimumUsableLifetime;

    private async Task<RenewalOutcome> RefreshTokensInternalAsync()
    {
        if (string.IsNullOrEmpty(_refreshToken))
            return RenewalOutcome.Rejected;

        try
        {
            var oidcClient = CreateOidcClient();
            var result = await oidcClient.RefreshTokenAsync(_refreshToken);

            if (result.IsError)
            {
                // Auth0 refusing the refresh token is the only verdict that ends the
                // session. Every other error is a missing response, not a judgement.
                return Auth0Tokens.IsRefusal(result.Error) ? RenewalOutcome.Rejected : RenewalOutcome.Failed;
            }

            _accessToken = result.AccessToken;
            // The server may not rotate the refresh token or send a new identity token; the
            // previous ones are kept then.
            _refreshToken = result.RefreshToken ?? _refreshToken;
            _idToken = result.IdentityToken ?? _idToken;
            _accessTokenExpiry = result.AccessTokenExpiration;
            _user = Auth0Tokens.IdTokenUser(_idToken);
            await SaveTokensAsync();
            return RenewalOutcome.Renewed;
        }
        catch (OperationCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            return RenewalOutcome.Failed;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return RenewalOutcome.Failed;
        }
    }

    private async Task SaveTokensAsync() =>
        await _tokenStore.SaveAsync(new StoredTokens
        {
            AccessToken = _accessToken,
            RefreshToken = _refreshToken,
            IdToken = _idToken
        });

    private void ClearTokens()
    {
        _accessToken = null;
        _refreshToken = null;
        _idToken = null;
        _user = new ClaimsPrincipal(new ClaimsIdentity());
        _accessTokenExpiry = DateTimeOffset.MinValue;
    }

    private sealed class StoredTokens
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? IdToken { get; set; }
    }

    /// <summary>
    /// What a renewal attempt concluded. The two failures end differently: a refusal is
    /// Auth0 saying this refresh token is no longer any good, so the session ends; a
    /// failure that is not a refusal names nothing about the token, so another attempt
    /// can still succeed.
    /// </summary>
    private enum RenewalOutcome
    {
        Renewed,
        Failed,
        Rejected,
    }
}
